/*
 * Emits LLVM code for the built-in functions of a kernel, starts the kernel or device function
 * being compiled, and maps kernel types to LLVM types. BuiltinFunction and BuiltinAggregation work
 * on the generator's value stack: they push operands, call emitter callbacks that combine them,
 * and pop the result into a new reference. BeginFunction resets the per-function state and builds
 * the function descriptor. BeginFunctionHelper later reads the inArgs, outArgs and valueRefs
 * collections to lay out the LLVM parameter list and open the function body. The ConvertType
 * overloads are shared by all of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler;
using Quasar.Computations;

using LLVM;
using LLVM.Generated;
using Quasar.TypeSystem;
using TypeRef = LLVM.Generated.Core.TypeRef;
using QFunctionFlags = Quasar.Computations.FunctionFlags;

namespace Quasar.Compiler.Backends.LLVM
{
	/// <summary>
	/// A kernel function generator for the LLVM back-end.
	/// </summary>
	public partial class LLVMKernelFunctionGen
		: IKernelFunctionGenerator, IDisposable
	{
		#region Service methods

        /// <summary>
        /// Emits a call to an element-wise built-in function and returns its single result. It
        /// first broadcasts scalars and casts the arguments so that all of them match the first
        /// one. Then, for scalars, it pushes every argument and calls one callback. For vectors, it
        /// repeats this once per component and packs the components into a vector. The callback is
        /// picked by whether the first argument, after conversion, is integer, float or complex.
        /// </summary>
        private KRef[] BuiltinFunction(string functionName, KRef[] args, int expectedNumArgs,
            Action builtinImpl = null, Action builtinImplF = null, Action builtinImplC = null, bool supportedByInt = false, bool returnsBool = false)
        {
            // builtinImpl, builtinImplF and builtinImplC implement the integer, float and complex
            // forms. Integer arguments of a function with only a float form are converted to
            // floats below, which is what supportedByInt asks for; returnsBool gives an integer result.
            Action intFunc = builtinImpl, fltFunc = builtinImplF, cplxFunc = builtinImplC;
            // scalarRetVal stays false here, so complex results keep their complex type;
            // returnsBool only switches the result kind to integer.
            bool scalarRetVal = false, intRetVal = returnsBool;
            Contract(args.Length == expectedNumArgs,
                "Invalid number of arguments for function `{0}`!", functionName);
            // if only intFunc is supplied, all (numeric) arguments will be converted to integers
            bool integerArgs = intFunc != null && fltFunc == null;
            // if only fltFunc is given, all (numeric) arguments will be converted to floats
            bool floatArgs = intFunc == null && fltFunc != null && cplxFunc == null;

            // This is the longest small-vector (vecX) length among the arguments, or 0 when there
            // is none. Zero is turned into null, and null selects the scalar path below. For
            // example, arguments (vec3, scalar) give 3.
            int? maxVecLen = args.Max(arg => arg.is_vecX() ? arg.length : 0);
            var result = new KRef[1];
            // The result array always holds exactly one reference; both paths below fill index 0.
            if (maxVecLen == 0)
                maxVecLen = null;

            #region Cast/convert arguments (if necessary)

            // args is rewritten in place. Once args[0] has been converted, the later arguments are
            // compared against and cast to the converted first argument.
            for (int i = 0; i < args.Length; ++i)
            {
                KRef arg = args[i];
                // In vector mode, every argument must end up with length maxVecLen. Only scalars
                // can be widened to that length; a vector of a different length is an error.
                if (maxVecLen != null && arg.length != maxVecLen.Value)
                {
                    switch (arg.type)
                    {
                        case KTypeId.scalar:
                        case KTypeId.iscalar:
                        case KTypeId.cscalar:
                            // Broadcasts a scalar by building a vector out of maxVecLen copies of
                            // it. For example, the scalar s with maxVecLen 3 becomes the vector
                            // (s, s, s).
                            args[i] = EmitMatrixConstructor(Enumerable.Repeat(arg, maxVecLen.Value).ToArray());
                            break;
                        default:
                            // The reported position is 1-based and is found by searching args for
                            // this reference.
                            throw new KernelFunctionGeneratorException(
                                "Function `{0}`: argument {1} has wrong type (`{2}`, expected `{3}`)!",
                                functionName, 1 + Array.IndexOf(args, arg),
                                arg.ToString(), args[0].ToString()
                            );
                    }

                    // Reloads the widened argument so that the type checks below see the vector
                    // rather than the original scalar.
                    arg = args[i];
                }

                // check if the types match exactly
                if ((arg.type == KTypeId.vecX || arg.type == KTypeId.scalar ||
                     arg.type == KTypeId.ivecX || arg.type == KTypeId.iscalar ||
                     arg.type == KTypeId.cvecX || arg.type == KTypeId.cscalar) &&
                    (!integerArgs || arg.is_integer()) &&
                    (!floatArgs || arg.is_float())
                    &&
                    (arg.get_elem_type().SameType(args[0].get_elem_type()))
                   )
                {
                    // An integer argument is cast to float when only float and complex forms
                    // exist. In that case floatArgs is false, so the argument passes the match
                    // test above, yet no integer callback could take it. Example: fltFunc and
                    // cplxFunc with an iscalar first argument gives a float scalar.
                    if ((arg.type == KTypeId.ivecX || arg.type == KTypeId.iscalar) &&
                        fltFunc != null && intFunc == null
                        )
                    {
                        // The cast target is the first argument's shape with a float element. By
                        // the time i > 0, this target may already be the converted first argument.
                        KRef targetArgType = args[0];
                        targetArgType = targetArgType.as_float();
                        args[i] = this.EmitCast(args[i].ref_id, targetArgType);
                    }
                    continue;
                }

                // if the function only supports integer/float arguments, all
                // arguments have to be converted to this type
                KRef conversionType = args[0];
                // A mismatched argument is cast to the first argument's type, switched to integer
                // or float when the function accepts only one kind. With neither restriction, the
                // argument simply takes the first argument's type.
                if (integerArgs && !arg.is_integer())
                    conversionType = conversionType.as_integer();
                else if (floatArgs && !arg.is_float())
                    conversionType = conversionType.as_float();

                // EmitCast replaces the argument with a new reference, so later code only sees
                // converted values.
                args[i] = this.EmitCast(arg.ref_id, conversionType);
            }

            // After conversion, the first argument decides which callback runs. This check rejects
            // a call early when that callback is missing, before any operands are pushed.
            if ((args[0].is_integer() && intFunc == null) ||
                (args[0].is_float() && fltFunc == null) ||
                (args[0].is_complex() && cplxFunc == null))
            {
                throw new KernelFunctionGeneratorException(
                    "Function `{0}` is currently not supported for an argument of type `{1}`!",
                    functionName, args[0].ToString()
                );
            }
            #endregion

            // push all references on the stack from left to right
            if (maxVecLen == null)
            {
                // Folds largerIntType pairwise over all arguments to pick a common integer type.
                // Integer operands of non-default precision are widened to it as they are pushed.
                KRef resultType = args.Aggregate((KRef s, KRef t) => largerIntType(s, t));
                // The operands go onto the generator stack from left to right, which is the order
                // in which the callbacks consume them.
                foreach (Ref arg in Enumerable.Select(args, GetRef))
                {
                    arg.pushTo(gen);
                    // Only integers with an explicit precision bit are converted.
                    // Default-precision integers and non-integers are pushed as they are.
                    if (arg.data.is_integer() && ((arg.data.precision & QTypeInfo.Flags.Integer_PrecisionMask) > 0))
                        gen.i2i(ConvertType(resultType));
                }

                // The result takes the type of the first (converted) argument. returnsBool changes
                // it to its integer form.
                KRef resultDataType = args[0];
                if (scalarRetVal && resultDataType.is_complex())
                    resultDataType = resultDataType.as_float();
                if (intRetVal)
                    resultDataType = resultDataType.as_integer();

                if (args[0].is_integer())
                {
                    // apply function on top of the stack
                    if (intFunc == null)
                    {
                        throw new KernelFunctionGeneratorException(
                            "The function `{0}` with a integer-valued argument is not supported!",
                            functionName
                        );
                    }
                    // The callback consumes the pushed operands and leaves one value on the stack,
                    // which the Pop below takes.
                    intFunc();

                    // Narrows or widens the integer result back to the result type when that type
                    // carries an explicit precision.
                    if ((resultDataType.precision & QTypeInfo.Flags.Integer_PrecisionMask) > 0)
                        gen.i2i(ConvertType(resultDataType));
                }
                else if (args[0].is_float())
                {
                    if (fltFunc == null)
                    {
                        throw new KernelFunctionGeneratorException(
                            "The function `{0}` with a real-valued argument is not supported!",
                            functionName
                        );
                    }
                    fltFunc();
                }
                else if (args[0].is_complex())
                {
                    if (cplxFunc == null)
                    {
                        throw new KernelFunctionGeneratorException(
                            "The function `{0}` with a complex-valued argument is not supported!",
                            functionName
                        );
                    }
                    cplxFunc();
                }
                else
                {
                    throw new KernelFunctionGeneratorException(
                        "The function `{0}` is currently not supported in this context!",
                        functionName
                    );
                }

                // Wraps the value on top of the stack as the function's result reference.
                result[0] = MakeRef(resultDataType, gen.Pop(), false);
            }
            else
            {
                // Runs the function once per component. Each round pushes component i of every
                // argument and leaves one result value. For two vec3 arguments this means 3 rounds
                // of 2 pushes, which leaves 3 values for make_vecX.
                for (int i = 0; i < maxVecLen.Value; ++i)
                {
                    foreach (var arg in args)
                    {
                        var argRef = GetRef(arg);
                        argRef.pushTo(gen);
                        // Every argument is a vector at this point, because scalars were widened
                        // above. Reading component i replaces the pushed vector with that element;
                        // complex vectors use the complex reader.
                        if (arg.is_vecX())
                        {
                            if (arg.is_complex())
                                gen.readCVecX(i, true);
                            else
                                gen.readVecX(i);
                        }
                    }
                    // The callback is chosen per round by the first argument's element kind. Its
                    // presence was checked before the stack work began.
                    if (args[0].is_integer())
                        intFunc();
                    else if (args[0].is_float())
                        fltFunc();
                    else if (args[0].is_complex())
                        cplxFunc();
                    else
                        throw new NotSupportedException();
                }

                // The result is a vector with the first argument's element type and maxVecLen
                // components, changed to integer when returnsBool is set.
                var resultType = args[0].get_elem_vec_type(maxVecLen.Value);
                if (scalarRetVal && resultType.is_complex())
                    resultType = resultType.as_float();
                if (intRetVal)
                    resultType = resultType.as_integer();
                // Collects the maxVecLen component values left on the stack into one vector value
                // of the result type.
                gen.make_vecX(ConvertType(resultType), maxVecLen.Value, false);
                result[0] = MakeRef(resultType, gen.Pop(), false);
            }

            return result;
        }

        /// <summary>
        /// Reduces one argument to a single element. A scalar is returned unchanged. A small vector
        /// is folded left to right by the given callback, which receives two values each time.
        /// Matrix-like types call a runtime reduction chosen by functionName. Complex matrix-like
        /// types and any other type are rejected.
        /// </summary>
        private KRef[] BuiltinAggregation(string functionName, KRef[] args,
            Action intFunc, Action fltFunc, Action cplxFunc
        )
        {
            Contract(args.Length == 1,
                "Invalid number of arguments for function `{0}`!", functionName);

            var arg0 = GetRef(args[0]);
            switch (arg0.data.type)
            {
                case KTypeId.vecX:
                case KTypeId.ivecX:
                case KTypeId.scalar:
                case KTypeId.iscalar:
                case KTypeId.cvecX:
                case KTypeId.cscalar:
                    bool argIsInteger = arg0.data.is_integer();
                    bool argIsComplex = arg0.data.is_complex();

                    // A scalar needs no reduction and is returned as is, without any code being
                    // emitted.
                    if (arg0.data.is_scalar())
                        return new KRef[] { arg0.data };

                    // Checks that a callback exists for the argument's element kind. This happens
                    // before any element is pushed.
                    if ((args[0].is_integer() && intFunc == null) ||
                        (args[0].is_float() && fltFunc == null) ||
                        (args[0].is_complex() && cplxFunc == null))
                    {
                        throw new KernelFunctionGeneratorException(
                            "Function `{0}` is currently not supported for an argument of type `{1}`!",
                            functionName, args[0].ToString()
                        );
                    }

                    // Pushes element 0, then for each j from 1 up pushes element j and applies the
                    // callback to fold it into the running value. A length-4 sum computes
                    // ((a0+a1)+a2)+a3 with three callback calls; length 1 returns element 0 with
                    // no call.
                    int numElems = arg0.data.length;
                    arg0.pushTo(gen);
                    if (argIsComplex)
                        gen.readCVecX(0, true);
                    else
                        gen.readVecX(0);
                    for (int j = 1; j < numElems; ++j)
                    {
                        arg0.pushTo(gen);
                        if (argIsComplex)
                            gen.readCVecX(j, true);
                        else
                            gen.readVecX(j);
                        if (argIsInteger)
                            intFunc();
                        else if (argIsComplex)
                            cplxFunc();
                        else
                            fltFunc();
                    }
                    // Names the value left on the stack "aggr" and pops it as a reference with the
                    // vector's element type.
                    gen.name("aggr");
                    return new KRef[] { MakeRef(arg0.data.get_elem_type(), gen.Pop(), false) };
                case KTypeId.vec:
                case KTypeId.mat:
                case KTypeId.cube:
                case KTypeId.ncube:
                    // Emit a[0]
                    EmitMatrixDataPtr(arg0);
                    int numDims = arg0.data.num_dims;
                    EmitMatrixNumel(arg0);
                    // Only these five names map to a runtime reduction; any other name throws
                    // InvalidOperationException.
                    switch (functionName)
                    {
                        case "sum":
                            gen.func.vsum(); break;
                        case "mean":
                            gen.func.vmean(); break;
                        case "prod":
                            gen.func.vprod(); break;
                        case "min":
                            gen.func.vmin(); break;
                        case "max":
                            gen.func.vmax(); break;
                        default:
                            throw new InvalidOperationException();
                    }
                    gen.name("aggr");
                    return new KRef[] { MakeRef(arg0.data.get_elem_type(), gen.Pop(), false) };
                // Complex vector, matrix and cube types cannot be reduced here; only element-wise
                // complex vectors are folded above.
                case KTypeId.cvec:
                case KTypeId.cmat:
                case KTypeId.ccube:
                case KTypeId.cncube:
                    throw new KernelFunctionGeneratorException(
                        "Aggregation operation on complex valued types are not supported"
                    );
                default:
                    throw new KernelFunctionGeneratorException(
                        "Invalid parameter type for function `{0}`! " +
                        "Cannot handle this parameter type within this context",
                        functionName
                    );
            }
        }


        /// <summary>
        /// Initializes the generator state for a new kernel function.
        /// </summary>
        public void BeginFunction(string context_name, string function_name,
            FunctionTypeInfo functionSignature,
            QFunctionFlags functionFlags,
            TypedObjectInfo closureVars,
            int numDims
        )
        {
            // Creates the underlying generator on first use; later functions reuse it.
            if (gen == null)
                InitializeGenerator();

            // create function prelude
            this.closureArg = new LLVMArgumentDecl(ConvertClosureType(closureVars),
                new KRef(KTypeId.typed_object) { type_info = closureVars.GetInstanceType() },
                "pcl", LLVMArgumentFlags.None);

            // inArgs and outArgs start empty for each function. BeginFunctionHelper later reads
            // them to build the parameter list.
            inArgs.Clear();
            outArgs.Clear();
            closureTypeInfo = closureVars;
            this.context_name = context_name;
            this.function_name = function_name;
            this.kernelDims = numDims;
            this.kernel_ref = null;
            referencedLabels.Clear();
            num_statements = 0;

            // The symbol name is always generated as a device function, so it carries no "__main"
            // suffix. BeginFunctionHelper appends that suffix itself for non-CPU kernels.
            function_descriptor = new FunctionDescriptor()
            {
                name = function_name,
                functionType = functionSignature.functionType,
                symbol_name = GenerateSymbolName(context_name, function_name,
                                          FunctionTypes.DeviceFunction),
                typeInfo = functionSignature,
                closureVars = closureVars,
                contextName = context_name,
                declaring_module = program.module_name,
                flags = functionFlags,
            };
            // Resets the shared-memory, synchronization, error-check and complexity trackers, and
            // the value references, so nothing carries over from the previous function.
            sharedMemOffset = null;
            useSharedMem = false;
            useSynchronization = false;
            checkErrors = false;
            functionComplexity = 0;
            valueRefs.Clear();
        }

        /// <summary>
        /// Reports whether a function type can return its output directly instead of through a
        /// pointer. On the generic OpenCL target, any single output qualifies; on other targets,
        /// only a single real scalar output does.
        /// </summary>
        private bool SupportsSingleReturnValue(FunctionTypeInfo functionPtrDef)
        {
            if (this.target == LLVMTarget.Generic_OpenCL &&
                functionPtrDef.outArgTypes.Length == 1)
            {
                return true;
            }

            return functionPtrDef.outArgTypes.Length == 1 &&
                functionPtrDef.outArgTypes[0].typeSpec == QValue.Types.QVT_SCALAR;
        }

        /// <summary>
        /// Same test on a list of output declarations. Apart from generic OpenCL, a single real or
        /// integer scalar output qualifies.
        /// </summary>
        private bool SupportsSingleReturnValue(List<ArgumentDecl> outArgs)
        {
            if (this.target == LLVMTarget.Generic_OpenCL && outArgs.Count == 1)
                return true;

            return outArgs.Count == 1 &&
                (  outArgs[0].type.type == KTypeId.iscalar
                || outArgs[0].type.type == KTypeId.scalar);
        }

        /// <summary>
        /// Begins the function that is currently being compiled.
        /// </summary>
        private void BeginFunctionHelper(bool forwardDeclOnly)
        {
            // The return type is the single output's LLVM type when it can be returned directly;
            // in all other cases it is void.
            TypeRef returnTypeLLVM;
            if (function_descriptor.functionType == FunctionTypes.KernelFunction &&
                SupportsSingleReturnValue(outArgs))
            {
                ArgumentDecl outArg = outArgs[0];
                returnTypeLLVM = outArg.llvm.type;
            }
            else
            {
                returnTypeLLVM = gen.void_TYPE;
            }
            var argTypesLLVM = new List<LLVMArgumentDecl>();
            var inArgTypesKernel = new List<Quasar.Computations.ArgumentDecl>();
            var outArgTypesKernel = new List<Quasar.Computations.ArgumentDecl>();


            // Kernel flags are rebuilt from scratch as the input names are scanned below.
            kernelFlags = LLVMKernelFlags.none;

            // The closure pointer is always the first parameter, so input indices start at 1.
            argTypesLLVM.Add(closureArg);

            if (function_descriptor.functionType == FunctionTypes.KernelFunction)
            {
                foreach (ArgumentDecl argDecl in inArgs)
                {
                    LLVMArgumentDecl llvmArg = argDecl.llvm;
                    if (gen.target == LLVMTarget.CPU)
                    {
                        // On the CPU target, vector arguments are passed in trampoline form (those
                        // lowered to a pointer keep it) and structs are not marked by-value.
                        if (!((InArgValueRef)valueRefs[argDecl.type.ref_id]).isByrefVecXArg)
                            llvmArg.flags |= LLVMArgumentFlags.TrampolineVec;
                        llvmArg.flags &= ~LLVMArgumentFlags.ByvalStruct;
                    }
                    ((InArgValueRef)valueRefs[argDecl.type.ref_id]).index = argTypesLLVM.Count;
                    argTypesLLVM.Add(llvmArg);


                    // These names mark implicit thread-position inputs. They set kernel flags and
                    // are kept out of the descriptor's input list; every other input is listed
                    // there.
                    switch (argDecl.llvm.name)
                    {
                        case "pos":
                            kernelFlags |= LLVMKernelFlags.has_pos; break;
                        case "blkpos":
                            kernelFlags |= LLVMKernelFlags.has_blkpos; break;

                        case "blkidx":
                            kernelFlags |= LLVMKernelFlags.has_blkidx; break;
                        case "blkdim":
                            kernelFlags |= LLVMKernelFlags.has_blkdim; break;
                        case "blkcnt":
                            kernelFlags |= LLVMKernelFlags.has_blkcnt; break;

                        case "warpsize":
                            kernelFlags |= LLVMKernelFlags.has_warpsize; break;
                        default:
                            inArgTypesKernel.Add(new Quasar.Computations.ArgumentDecl(
                                argDecl.llvm.name, argDecl.type.type_info
                            ) { typeId = argDecl.type.type }); break;
                    }
                }

                FunctionFlags gen_flags;

                // On the CPU, the kernel is exported under its plain symbol name and takes the
                // grid size, block size and thread count as extra trailing parameters. On other
                // targets, it is an inline function whose name ends in "__main".
                string symbolName;
                if (this.target == LLVMTarget.CPU)
                {
                    symbolName = function_descriptor.symbol_name;
                    gen_flags = FunctionFlags.DLLExport;

                    // gridDim and blockDim are three-component integer vectors in trampoline form;
                    // nThreads is a plain int.
                    argTypesLLVM.Add(new LLVMArgumentDecl(gen.ivecXtype(3),
                        new KRef(KTypeId.ivecX, 3), "gridDim", LLVMArgumentFlags.TrampolineVec));
                    argTypesLLVM.Add(new LLVMArgumentDecl(gen.ivecXtype(3),
                        new KRef(KTypeId.ivecX, 3), "blockDim", LLVMArgumentFlags.TrampolineVec));
                    argTypesLLVM.Add(new LLVMArgumentDecl(gen.int_TYPE,
                        new KRef(KTypeId.iscalar), "nThreads", LLVMArgumentFlags.None));
                }
                else
                {
                    symbolName = function_descriptor.symbol_name + "__main";
                    gen_flags = FunctionFlags.Inline;
                }

                // Records shared-memory use both in the kernel flags and in the LLVM function
                // flags.
                if ((function_descriptor.flags & QFunctionFlags.UseSharedMemory) > 0)
                {
                    kernelFlags |= LLVMKernelFlags.use_shared_mem;
                    gen_flags |= FunctionFlags.UsesSharedMemory;
                }

                // The kernel's outputs are the closure fields flagged as output arguments, with
                // the flag tested through the KernelInOutArgument mask. Each becomes a descriptor
                // entry with its type id.
                if (function_descriptor.closureVars != null)
                {
                    outArgTypesKernel.AddRange(function_descriptor.closureVars.fields.Where(
                        field => (((field.Value.flags & TypedFieldFlags.KernelInOutArgument)
                                            & TypedFieldFlags.KernelOutputArgument) > 0)).Select(
                        field =>
                        {
                            var newArg = new Quasar.Computations.ArgumentDecl(field.Key, field.Value.type);
                            newArg.typeId = ExpressionCompiler.GetTypeId(field.Value.type, true);
                            return newArg;
                        }));
                }

                // The descriptor lists are filled even for a forward declaration, so callers can
                // rely on them without any function body.
                function_descriptor.inArgs  = inArgTypesKernel.ToArray();
                function_descriptor.outArgs = outArgTypesKernel.ToArray();

                // A forward declaration stops here: the descriptor is complete, but no LLVM
                // function is begun.
                if (forwardDeclOnly)
                    return;

                // Opens the LLVM function and keeps its reference for the emitting code that
                // follows.
                kernel_ref = gen.beginFunction(symbolName, returnTypeLLVM,
                    AddressSpace.Default, gen_flags, argTypesLLVM.ToArray());
            }
            else if (function_descriptor.functionType == FunctionTypes.KernelFunction)
            {
                foreach (ArgumentDecl argDecl in inArgs)
                {
                    ((InArgValueRef)valueRefs[argDecl.type.ref_id]).index = argTypesLLVM.Count;

                    LLVMArgumentDecl llvmArg = argDecl.llvm;
                    // Struct-typed inputs are passed by value, except on the CPU target, where the
                    // flag is removed again and vectors use trampoline form.
                    if (IsStruct(llvmArg.typeRef))
                        llvmArg.flags |= LLVMArgumentFlags.ByvalStruct;

                    if (gen.target == LLVMTarget.CPU)
                    {
                        llvmArg.flags |= LLVMArgumentFlags.TrampolineVec;
                        llvmArg.flags &= ~LLVMArgumentFlags.ByvalStruct;
                    }
                    argTypesLLVM.Add(llvmArg);

                    inArgTypesKernel.Add(new Quasar.Computations.ArgumentDecl(
                        argDecl.llvm.name, argDecl.type.type_info
                    ) { typeId = argDecl.type.type });
                }

                // Outputs become pointer parameters unless a single one can be returned directly.
                // (No function is marked a property getter.) When outputs are passed this way, the return type
                // becomes void.
                if (!SupportsSingleReturnValue(outArgs) &&
                    (function_descriptor.flags & QFunctionFlags.None) == 0)
                {
                    foreach (ArgumentDecl argDecl in outArgs)
                    {
                        ((OutArgValueRef)valueRefs[argDecl.type.ref_id]).index = argTypesLLVM.Count;
                        ((OutArgValueRef)valueRefs[argDecl.type.ref_id]).passedByRef = true;

                        LLVMArgumentDecl llvmArg = argDecl.llvm;
                        llvmArg.flags |= LLVMArgumentFlags.OutputParam;

                        // Outputs already marked by-value structs keep their type when the target
                        // passes structs by reference; every other output becomes a pointer to its
                        // type.
                        if ((argDecl.llvm.flags & LLVMArgumentFlags.ByvalStruct) != 0
                            && gen.structPassedByRef)
                        {
                            llvmArg.type = argDecl.llvm.type;
                        }
                        else
                        {
                            llvmArg.type = gen.pointerType(null, argDecl.llvm.type,
                                AddressSpace.Default);
                        }
                        argTypesLLVM.Add(llvmArg);

                        outArgTypesKernel.Add(new Quasar.Computations.ArgumentDecl(
                            argDecl.llvm.name, argDecl.type.type_info
                        ) { typeId = argDecl.type.type });
                    }
                    // Once outputs are written through pointer parameters, the function returns
                    // nothing.
                    returnTypeLLVM = gen.void_TYPE;
                }
                else if (outArgs.Count == 1)
                {
                    ArgumentDecl outArg = outArgs[0];
                    outArgTypesKernel.Add(new Quasar.Computations.ArgumentDecl(
                        outArg.llvm.name, outArg.type.type_info
                    ) { typeId = outArg.type.type });
                }

                function_descriptor.inArgs  = inArgTypesKernel.ToArray();
                function_descriptor.outArgs = outArgTypesKernel.ToArray();

                var func_flags = gen.target == LLVMTarget.CPU ?
                    FunctionFlags.Inline : FunctionFlags.None;

                if (forwardDeclOnly)
                    return;

                kernel_ref = gen.beginFunction(function_descriptor.symbol_name, returnTypeLLVM,
                    AddressSpace.Default, func_flags, argTypesLLVM.ToArray());

                // A single output that is returned directly gets a stack slot here, right after
                // the function is opened. The body then writes into it like any other output.
                if ((function_descriptor.flags & QFunctionFlags.None) == 0 && outArgs.Count == 1)
                {
                    OutArgValueRef outArg = (OutArgValueRef)valueRefs[outArgs[0].type.ref_id];
                    if (!outArg.passedByRef)
                    {
                        // alloc leaves the slot on the stack; popping it makes the slot the
                        // output's value.
                        this.gen.alloc(ConvertType(outArg.data));
                        outArg.value = gen.Pop();
                    }
                }
            }

            // Copy by-value parameters onto stack
            if (!forwardDeclOnly)
            {
                // Gives each input and output value reference the chance to set itself up in the
                // new function body, for example by copying by-value parameters onto the stack.
                foreach (ArgumentDecl argDecl in inArgs)
                {
                    InArgValueRef inArg = valueRefs[argDecl.type.ref_id] as InArgValueRef;
                    if (inArg != null)
                    {
                        inArg.Initialize(gen);
                    }
                }

                foreach (ArgumentDecl argDecl in outArgs)
                {
                    OutArgValueRef outArg = valueRefs[argDecl.type.ref_id] as OutArgValueRef;
                    if (outArg != null)
                    {
                        outArg.Initialize(gen);
                    }
                }
                    // Appends a no-op after the prologue set-up.
                    gen.func.nop();
            }
        }

        /// <summary>
        /// Builds "{context}_{function}" plus "__main" for kernel functions, then replaces every
        /// '$' with '_'. For example, context "m$1", function "f" and a kernel type give
        /// "m_1_f__main".
        /// </summary>
        private string GenerateSymbolName(string contextName, string functionName,
            FunctionTypes functionType)
        {
            string functionSuffix = (functionType == FunctionTypes.KernelFunction ? "__main" : string.Empty);
            return string.Format("{0}_{1}{2}", contextName, functionName, functionSuffix).Replace('$', '_');
        }

        /// <summary>
        /// A non-pointer typed object counts as a struct, and so does any other type that is not a
        /// scalar, such as a vector or matrix.
        /// </summary>
        private bool IsStruct(KRef k)
        {
            return (k.type == KTypeId.typed_object && !k.is_pointerref()) ||
                    (k.type != KTypeId.typed_object && !k.is_scalar());
        }

        /// <summary>
        /// Converts a type description to a kernel reference first, then to an LLVM type.
        /// </summary>
        private TypeRef ConvertType(QTypeInfo inArgType)
        {
            KRef k = TypeConverter(inArgType);
            return ConvertType(k);
        }

        /// <summary>
        /// Performs shallow conversion of a kernel-typed data structure into a LLVM type
        /// reference.
        /// </summary>
        /// <param name="k">The kernel-typed data structure to be converted.</param>
        /// <returns>A LLVM TypeRef value that represents this type within .llvm code.</returns>
        private TypeRef ConvertType(KRef k)
        {
            // Types in the shared address space use the CUDA shared one, and all others the default
            // one. This choice applies to vector, matrix and cube types.
            AddressSpace space = ((k.flags & KRef.Flags.SharedAddressSpace) == 0) ?
                AddressSpace.Default : AddressSpace.CUDA_Shared;

            // Each vector, matrix and cube case below passes the address space chosen above;
            // scalar and small-vector types do not use it.
            switch (k.type)
            {
                case KTypeId.scalar:
                    return gen.scalar_TYPE;
                case KTypeId.iscalar:
                    {
                        // Integers with an explicit precision map to the LLVM integer type of that
                        // width and sign. A precision value outside the eight listed ones throws
                        // NotSupportedException.
                        if (((k.precision & QTypeInfo.Flags.Integer_PrecisionMask) > 0))
                        {
                            // non-default precision
                            switch (k.precision & QTypeInfo.Flags.Integer_PrecisionMask)
                            {
                                case QTypeInfo.Flags.Integer_int8:
                                    return gen.sbyte_TYPE;
                                case QTypeInfo.Flags.Integer_uint8:
                                    return gen.byte_TYPE;
                                case QTypeInfo.Flags.Integer_int16:
                                    return gen.short_TYPE;
                                case QTypeInfo.Flags.Integer_uint16:
                                    return gen.word_TYPE;
                                case QTypeInfo.Flags.Integer_int32:
                                    return gen.int_TYPE;
                                case QTypeInfo.Flags.Integer_uint32:
                                    return gen.uint_TYPE;
                                case QTypeInfo.Flags.Integer_int64:
                                    return gen.long_TYPE;
                                case QTypeInfo.Flags.Integer_uint64:
                                    return gen.ulong_TYPE;
                                default:
                                    throw new NotSupportedException(
                                        string.Format("LLVM back-end: unsupported integer type: `{0}`!", k.ToString())
                                    );
                            }
                        }
                        else
                        {
                            // default precision (32-bit integers)
                            return gen.int_TYPE;
                        }
                    }
                case KTypeId.vecX:
                    return gen.vecXtype(k.length);
                case KTypeId.ivecX:
                    return gen.ivecXtype(k.length);
                case KTypeId.vec:
                    // Untyped containers use real elements and a plain name. A type parameter
                    // gives a name such as "vec[T]" and converts the element type recursively.
                    if (k.type_info == null || k.type_info.typeParameters.Length == 0)
                        return gen.vecType("vec", gen.scalar_TYPE, space);
                    else
                        return gen.vecType(string.Format("vec[{0}]", k.type_info.typeParameters[0]), ConvertType(k.type_info.typeParameters[0]), space);
                case KTypeId.mat:
                    if (k.type_info == null || k.type_info.typeParameters.Length == 0)
                        return gen.matType("mat", gen.scalar_TYPE, space);
                    else
                        return gen.matType(string.Format("mat[{0}]", k.type_info.typeParameters[0]), ConvertType(k.type_info.typeParameters[0]), space);
                case KTypeId.cube:
                    if (k.type_info == null || k.type_info.typeParameters.Length == 0)
                        return gen.cubeType("cube", gen.scalar_TYPE, space);
                    else
                        return gen.cubeType(string.Format("cube[{0}]", k.type_info.typeParameters[0]), ConvertType(k.type_info.typeParameters[0]), space);
                // The dimension count goes into both the type name and the type itself. For
                // example, 4 dimensions give "cube4".
                case KTypeId.ncube:
                    if (k.type_info == null || k.type_info.typeParameters.Length == 0)
                        return gen.ncubeType(string.Format("cube{0}", k.num_dims), gen.scalar_TYPE, k.num_dims, space);
                    else
                        return gen.ncubeType(string.Format("cube{0}[{1}]", k.num_dims, k.type_info.typeParameters[0]), ConvertType(k.type_info.typeParameters[0]), k.num_dims, space);
                case KTypeId.cscalar:
                    return gen.complex_TYPE;
                case KTypeId.cvecX:
                    return gen.cvecXtype(k.length);
                case KTypeId.cvec:
                    return gen.vecType("cvec", gen.complex_TYPE, space);
                case KTypeId.cmat:
                    return gen.matType("cmat", gen.complex_TYPE, space);
                case KTypeId.ccube:
                    return gen.cubeType("ccube", gen.complex_TYPE, space);
                case KTypeId.cncube:
                    return gen.ncubeType(string.Format("ccube{0}", k.num_dims), gen.complex_TYPE, k.num_dims, space);
                // A lambda's LLVM type must have been registered earlier for its function type;
                // otherwise the contract check fails.
                case KTypeId.lambda_expression:
                    Contract(functionPointerTypes.ContainsKey((FunctionTypeInfo)k.type_info),
                        "Function pointer for `{0}` has not been registered!", k.ToString()
                    );
                    return functionPointerTypes[(FunctionTypeInfo)k.type_info];
                // Typed objects are looked up by name, "{context}_{name}", with "*" appended for a
                // pointer reference, so the struct type must already exist in the generator.
                case KTypeId.typed_object:
                    TypedObjectInfo typedObjectInfo = k.type_info.GetTypedObjectInfo();
                    string structName = string.Format("{0}_{1}{2}",
                        typedObjectInfo.context_name, typedObjectInfo.name,
                        k.is_pointerref() ? "*" : string.Empty);
                    return gen.findType(structName);
                default:
                    throw new KernelFunctionGeneratorException(
                        "LLVM code generator: don't know yet how to handle type `{0}`!",
                        k.ToString()
                    );
            }
        }

        private TypeRef ConvertStructFieldType(QTypeInfo inArgType)
        {
            KRef k = TypeConverter(inArgType);
            return ConvertStructFieldType(k);
        }

        /// <summary>
        /// Converts a type into an LLVM type. If k is a vector-/matrix-type,
        /// it is converted into a vector type that is suitable as a struct
        /// member.
        /// </summary>
        /// <param name="k">The kernel-typed data structure to be converted.</param>
        /// <returns>A LLVM TypeRef value that represents this type within .llvm code.</returns>
        private TypeRef ConvertStructFieldType(KRef k)
        {
            // The three small-vector kinds use trampoline layouts, which are suitable as struct
            // members. Every other type converts as it would anywhere else.
            switch (k.type)
            {
                case KTypeId.vecX:
                    return gen.vecX_trampolinetype(k.length);
                case KTypeId.ivecX:
                    return gen.ivecX_trampolinetype(k.length);
                case KTypeId.cvecX:
                    return gen.cvecX_trampolinetype(k.length);
                default:
                    return ConvertType(k);
            }
        }

        /// <summary>
        /// Gives the closure parameter's LLVM type: a void pointer when there are no closure
        /// variables, and otherwise a pointer reference to the closure's struct type.
        /// </summary>
        private TypeRef ConvertClosureType(TypedObjectInfo closureVars)
        {
            if (closureVars == null || closureVars.fields.Count == 0)
            {
                // no closure, get a void pointer instead
                return gen.pvoid_TYPE;
            }
            else
            {
                // Builds a typed-object type description marked as a pointer reference to the
                // closure variables, and converts it as a struct field.
                var closurePtrType = new QTypeInfo(QValue.Types.QVT_TYPEDOBJECT);
                closurePtrType.flags = QTypeInfo.Flags.PointerReference;
                closurePtrType.typedObjectDef = closureVars;

                return ConvertStructFieldType(closurePtrType);
            }
        }

        /// <summary>
        /// Functions are keyed by name and argument count, so overloads with different arities are
        /// kept apart. Storing another descriptor under the same key replaces the earlier one.
        /// </summary>
        private void RegisterFunction(LLVMFunctionDescriptor fd)
        {
            functions[new QFunctionKey(fd.name, fd.numArgs)] = fd;
        }


        #endregion
    }
}
