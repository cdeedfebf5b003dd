/*
 * Turns function calls and control keywords inside kernel or device functions into C/CUDA source
 * statements, appending each one to the generator's shared `statements` list. EmitFunctionCall
 * looks up a name among built-in descriptors first and only then asks FunctionResolver for a user
 * device function. It checks arity and types, inserts casts and scalar-to-vector widening, and
 * creates result variables whose ref_id is written back into the returned KRef array.
 * EmitFunctionPointerCall does the same for function values, using a direct symbol call when the
 * pointer is a constant. EmitKeyword maps barrier, fence, error, return and print keywords onto
 * statements, setting generator flags and complexity hints on the way.
 */
using System;
using System.Linq;
using Quasar.TypeSystem;
using Quasar.Computations;

namespace Quasar.Compiler.Backends.CUDA
{
    /// <summary>
    /// Provides functionality to generate lock-step parallel function implementations (kernel/device functions in CUDA/OpenCL) for the Quasar runtime library.
    /// </summary>
    public partial class CuKernelFunctionGen : IKernelFunctionGenerator, IDisposable
    {
        /// <summary>
        /// Returns one KRef per output value, each already bound to a freshly created variable. The
        /// caller's args array is changed in place whenever a cast or vector widening replaces an
        /// entry, so callers see the converted references afterwards.
        /// </summary>
        public KRef[] EmitFunctionCall(string function_name, params KRef[] args)
        {
            //built-in function or device function?
            BuiltinFunctionDescriptor builtinFunction;
            // Built-ins win: a built-in whose name and argument count match hides any user
            // function with the same name, because the resolver is only asked when this lookup
            // fails.
            bool builtinFunctionFound = LookupBuiltinFunction(function_name, args.Length, out builtinFunction);

            FunctionDescriptor user_function = null;
            // With no built-in match and a null FunctionResolver, user_function stays null and
            // control falls through to the "not known" exception at the end.
            if (!builtinFunctionFound && FunctionResolver != null)
                user_function = FunctionResolver(function_name);

            //obtain result type of user function
            if (user_function != null) //user function found
            {                
                // The in and out type lists of the resolved function drive the arity check,
                // argument casts and the number and types of returned values.
                FunctionTypeInfo fti = user_function.typeInfo;

                //check number of arguments                
                if (args.Length != fti.inArgTypes.Length)
                    throw new KernelFunctionGeneratorException("Invalid number of arguments for function `{0}`, expected: {1}!", function_name, fti.inArgTypes.Length);

                //inter-module calls are forbidden (only a single compilation unit supported)
                if (user_function.declaring_module != program.module_name && !supportsCrossModuleCalls)
                    throw new KernelFunctionGeneratorException("Cannot currently access device function `{0}` defined in '{1}.q' from '{2}.q'. The reason device functions that call each other must be defined within the same compilation unit.", function_name, user_function.declaring_module, program.module_name);

                // Only functions of type DeviceFunction are callable here; kernel or other
                // host-side functions are rejected even when their signature matches.
                if (user_function.functionType != FunctionTypes.DeviceFunction)
                    throw new KernelFunctionGeneratorException("Function `{0}` should be declared with the __device__ modifier in order to be called from this context!", function_name);

                #region ensure output argument types are non-void
                for (int i = 0; i < fti.outArgTypes.Length; i++)                
                {
                    // A void output type means its type could not be inferred. Rejecting it here
                    // keeps the code below from declaring or passing a void-typed variable.
                    if (fti.outArgTypes[i].typeSpec == QValue.Types.QVT_VOID)
                        throw new KernelFunctionGeneratorException("Function `{0}`: could not determine the type of output argument {1}.", function_name, i + 1);
                }
                #endregion

                //remember function requires dynamic memory
                if (user_function.flags.HasFlag(FunctionFlags.UseDynamicMemory))
                    useDynamicMem = true;

                //work complexity
                ComplexityHint(COMPLEXITY_DIRECT_CALL);

                // return_types start as type descriptors only; their ref_id is filled in once the
                // matching result variables are created below.
                KRef[] return_types = Array.ConvertAll(fti.outArgTypes, a => TypeConverter(a));
                                
                //emit code for function call
                ExpressionBuilder builder = new ExpressionBuilder();                                

                //construct contextual function name (module + namespace + function name)
                builder.AppendFormat("{0}(NULL", DecorateFunctionName(user_function.contextName, user_function.name));                

                //arguments
                for (int i = 0; i < args.Length; i++)
                {
                    // Every real argument follows the leading NULL, which occupies the first
                    // parameter slot. The pointer-call path puts closure data in that same
                    // position.
                    Variable arg = GetVariable(args[i]);
                    QTypeInfo farg = fti.inArgTypes[i];

                    //cast primtive value to the expected type
                    bool primitiveType = ((farg.flags & QTypeInfo.Flags.IsPrimitiveType) > 0);
                    // The XOR casts when the formal's primitive flag and the actual's integer-ness
                    // differ. For example, a primitive formal with a float actual is cast to the
                    // formal's type, a non-primitive formal with an integer actual is cast too,
                    // and a primitive formal with an integer actual is passed unchanged.
                    if (primitiveType ^ arg.data.is_integer())
                    {
                        // The cast yields a new reference, so the variable is fetched again;
                        // otherwise the uncast variable would be printed into the call.
                        args[i] = KernelFunctionGenerator.EmitCast(this, args[i].ref_id, TypeConverter(farg));
                        arg = GetVariable(args[i]);
                    }

                    //argument string (constants, variables, etc.)
                    builder.Append(", ");
                    // Takes the address of non-pointer values for pointer parameters, or
                    // static_casts typed-object pointer references.
                    FunctionArgumentToString(builder, arg, farg);
                }

                //append output parameters (scalars only)
                if (!SupportsSingleReturnValue(fti))
                {
                    // When the function does not return a single value, every output becomes an
                    // extra trailing argument. Each one is a new variable initialized with
                    // `Type()`; the "struct " prefix is stripped so that the initializer reads as
                    // a constructor call.
                    for (int i = 0; i < return_types.Length; i++)
                    {                        
                        Variable ret_var = CreateVariable(return_types[i], null);
                        ret_var.flags |= VariableFlags.IsProtected;
                        return_types[i].ref_id = ret_var.ref_id;
                        AddAssignmentStatement(ret_var, "{0}()", (Expression)StripStruct(TranslateTypeName(return_types[i], TypeConverter)));
                        builder.Append(", {0}", ret_var);
                    }
                }

                //finish function call
                builder.Append(")");

                //assign result to C variable
                if (SupportsSingleReturnValue(fti))
                {
                    // With a single return value, the whole call expression is assigned straight
                    // to the new result variable, and no output arguments were appended.
                    Variable ret_var = CreateVariable(return_types[0], null);                    
                    return_types[0].ref_id = ret_var.ref_id;
                    AddAssignmentStatement(ret_var, builder);
                }
                else
                {
                    // With output arguments the call is emitted as a standalone statement, since
                    // the results arrive through the variables passed by reference.
                    AddMiscStatement(builder);
                }
                return return_types;
            }
            //builtin function?
            else if (builtinFunctionFound)
            {
                KRef[] return_types = null;

                // A descriptor with builtinFunction set takes the generic path that prints
                // `mappedName(args)`. Otherwise its generator callback produces the code itself.
                if (builtinFunction.builtinFunction) //builtin function
                {
                    //type translation (int -> float) and type checking                    
                    for (int i = 0; i < args.Length; i++)
                    {
                        KRef arg = args[i];

                        // Classifies each argument: scalar and vector kinds (real, integer,
                        // complex) may go through checking; the matrix and cube kinds are only
                        // tolerated with EnableMatrixOp.
                        bool scalarOrVecType = arg.type == KTypeId.vecX || arg.type == KTypeId.scalar || arg.type == KTypeId.ivecX || arg.type == KTypeId.iscalar
                            || arg.type == KTypeId.cvecX || arg.type == KTypeId.cscalar;
                        bool matrixType = arg.type == KTypeId.mat || arg.type == KTypeId.cmat || arg.type == KTypeId.cube || arg.type == KTypeId.ccube
                            || arg.type == KTypeId.ncube || arg.type == KTypeId.cncube;

                        //check argument types
                        if (builtinFunction.options.HasFlag(BuiltinFunctionDescriptor.Options.CheckArguments))
                        {                            
                            // Because && binds tighter than ||, the SameType comparison with
                            // args[0] is applied whether or not FloatOnly is set. Any argument
                            // whose type differs from the first therefore enters this block.
                            if (!scalarOrVecType || (builtinFunction.options.HasFlag(BuiltinFunctionDescriptor.Options.IntegerOnly) && !arg.is_integer()) || 
                                (builtinFunction.options.HasFlag(BuiltinFunctionDescriptor.Options.FloatOnly) && !arg.is_float() || !arg.SameType(args[0])))
                            {
                                //matrix arguments are only accepted with EnableMatrixOp
                                if (!builtinFunction.options.HasFlag(BuiltinFunctionDescriptor.Options.EnableMatrixOp) || !matrixType)
                                {
                                    // The expected type shown in the message is derived from the
                                    // first argument, converted to its integer or float form when
                                    // the IntegerOnly or FloatOnly option is what failed.
                                    KRef want = args[0];
                                    if (builtinFunction.options.HasFlag(BuiltinFunctionDescriptor.Options.IntegerOnly) && !arg.is_integer())
                                        want = want.as_integer();
                                    else if (builtinFunction.options.HasFlag(BuiltinFunctionDescriptor.Options.FloatOnly) && !arg.is_float())
                                        want = want.as_float();
                                    // Matrix-typed arguments get a dedicated message, while other
                                    // mismatches report the 1-based argument position and the
                                    // expected type.
                                    if (matrixType)
                                        throw new KernelFunctionGeneratorException("Function `{0}`: matrix arguments inside a __kernel__ or __device__ function are not supported.", functionName);
                                    else
                                        throw new KernelFunctionGeneratorException("Function `{0}`: argument {1} has wrong type (`{2}`, expected `{3}`)!", function_name, 1 + Array.IndexOf(args, arg), arg.ToString(), want.ToString());
                                }
                            }
                        }

                        //cast int-typed to float-typed value as needed
                        if (builtinFunction.options.HasFlag(BuiltinFunctionDescriptor.Options.CheckArguments) || builtinFunction.options.HasFlag(BuiltinFunctionDescriptor.Options.CastToFloat))
                        {
                            // Integer scalars and vectors are cast to their float form when either
                            // CheckArguments or CastToFloat is set; for example, an iscalar
                            // becomes a scalar before the call.
                            if (arg.type == KTypeId.ivecX || arg.type == KTypeId.iscalar)
                                args[i] = KernelFunctionGenerator.EmitCast(this, arg.ref_id, arg.as_float());
                        }

                        //cast argument to output type if required
                        bool preserve = builtinFunction.options.HasFlag(BuiltinFunctionDescriptor.Options.PreservesPrecision);
                        // Unless the function keeps precision, any precision bits on the argument
                        // are cleared and the argument is cast to the same type without them. The
                        // local `arg` still describes the argument before any float cast above.
                        if (!preserve && ((arg.precision & QTypeInfo.Flags.PrecisionMask) > 0))
                        {
                            arg.precision = arg.precision & ~QTypeInfo.Flags.PrecisionMask;
                            args[i] = KernelFunctionGenerator.EmitCast(this, args[i].ref_id, arg);                                                        
                        }
                    }

                    //cast scalar to vector type (e.g. vecX) if required (only for binary functions at this time)
                    if (args.Length == 2)
                    {
                        //make both arguments of float type
                        if (args[0].is_float() && args[1].is_integer())
                        {
                            // Mixed binary arguments: the integer operand is cast to the float
                            // operand's type when both are scalars or the vector lengths match.
                            // For example, a length-3 vecX paired with a length-3 ivecX casts the
                            // second to the first's type.
                            if ((args[0].is_scalar() && args[1].is_scalar()) || (args[0].is_vec_of_length(args[1].length)))
                                args[1] = KernelFunctionGenerator.EmitCast(this, args[1].ref_id, args[0]);
                        }
                        else if (args[0].is_integer() && args[1].is_float())
                        {
                            if ((args[0].is_scalar() && args[1].is_scalar()) || (args[0].is_vec_of_length(args[1].length)))
                                args[0] = KernelFunctionGenerator.EmitCast(this, args[0].ref_id, args[1]);
                        }

                        //extend scalar to vecX value?
                        if (args[0].is_scalar() && args[1].is_vecX())
                        {
                            // Broadcast: a scalar paired with a vector is first made to agree in
                            // int/float kind and then replicated. For example, an iscalar with a
                            // length-4 vecX is cast to scalar and repeated four times in a vector
                            // constructor; a scalar with an ivecX instead casts the vector to
                            // vecX.
                            if (args[0].is_integer() && args[1].type == KTypeId.vecX)
                                args[0] = KernelFunctionGenerator.EmitCast(this, args[0].ref_id, new KRef(KTypeId.scalar));
                            else if (args[0].type == KTypeId.scalar && args[1].type == KTypeId.ivecX)
                                args[1] = KernelFunctionGenerator.EmitCast(this, args[1].ref_id, new KRef(KTypeId.vecX, args[1].length));
                            // The same reference and variable are repeated once per vector
                            // element. Whether the scalar's variable holds a constant is passed
                            // on, and the scalar's precision flags are kept.
                            args[0] = EmitVectorConstructor(Enumerable.ToArray(Enumerable.Repeat(args[0], args[1].length)), Enumerable.ToArray(Enumerable.Repeat(GetVariable(args[0]), args[1].length)), args[0].is_complex(), args[0].is_integer(), GetVariable(args[0]).constant != null, true, args[0].precision);
                        }
                        //extend scalar to vecX value?
                        else if (args[1].is_scalar() && args[0].is_vecX())
                        {
                            // Mirror of the case above with the vector first: the scalar second
                            // argument is converted and replicated to args[0]'s length.
                            if (args[1].is_integer() && args[0].type == KTypeId.vecX)
                                args[1] = KernelFunctionGenerator.EmitCast(this, args[1].ref_id, new KRef(KTypeId.scalar));
                            else if (args[1].type == KTypeId.scalar && args[0].type == KTypeId.ivecX)
                                args[0] = KernelFunctionGenerator.EmitCast(this, args[0].ref_id, new KRef(KTypeId.vecX, args[0].length));
                            // The replicated second argument replaces args[1], so the call below
                            // receives two vectors of equal length.
                            args[1] = EmitVectorConstructor(Enumerable.ToArray(Enumerable.Repeat(args[1], args[0].length)), Enumerable.ToArray(Enumerable.Repeat(GetVariable(args[1]), args[0].length)), args[1].is_complex(), args[1].is_integer(), GetVariable(args[1]).constant != null, true, args[1].precision);
                        }

                        //arguments for matrix functions must be of same dimensionality                    
                        if (builtinFunction.options.HasFlag(BuiltinFunctionDescriptor.Options.EnableMatrixOp))
                        {
                            // Only functions marked EnableMatrixOp are checked here, since
                            // they alone may receive matrix arguments; for example, a 2D and a 3D
                            // argument are rejected.
                            if (args[0].is_vector_or_matrix() && args[1].is_vector_or_matrix() && args[0].num_dims != args[1].num_dims)
                                throw new KernelFunctionGeneratorException("Function `{0}`: matrix arguments must have the same dimensionality!", functionName);
                        }
                    }
                    //type deduction, declaration, initial assignment
                    if (builtinFunction.retType != null)
                    {
                        // Result type priority: an explicit retType from the descriptor, then
                        // IntegerResult, then ScalarResult, and otherwise a type derived from the
                        // arguments.
                        return_types = new KRef[] { builtinFunction.retType.Value };
                    }
                    else if (builtinFunction.options.HasFlag(BuiltinFunctionDescriptor.Options.IntegerResult))
                    {
                        // IntegerResult keeps the first argument's length but uses its integer
                        // kind, e.g. vecX of length 3 gives an integer vector of length 3.
                        return_types = new KRef[] { new KRef(args[0].as_integer().type, args[0].length) };
                    }
                    else if (builtinFunction.options.HasFlag(BuiltinFunctionDescriptor.Options.ScalarResult))
                    {
                        // ScalarResult collapses to a single value that is integer only if the
                        // first argument is integer.
                        return_types = new KRef[] { args[0].is_integer() ? new KRef(KTypeId.iscalar) : new KRef(KTypeId.scalar) };
                    }
                    else 
                    { 
                        //take over the precision of the first argument if requested
                        QTypeInfo.Flags prec = builtinFunction.options.HasFlag(BuiltinFunctionDescriptor.Options.PreservesPrecision) ? args[0].precision : 0;
                        // Binary calls without PreservesPrecision take the non-integer operand's
                        // type; for example, (iscalar, scalar) gives scalar. Otherwise the first
                        // argument's type and length are used with the precision chosen above.
                        if (args.Length == 2 && (builtinFunction.options & BuiltinFunctionDescriptor.Options.PreservesPrecision) == 0)
                            return_types = new KRef[] { args[0].is_integer() ? args[1] : args[0] };
                        else
                            return_types = new KRef[] { new KRef(args[0].type, args[0].length, prec) };
                    }

                    // Every generic built-in call produces exactly one result variable, and its
                    // ref_id is written into the single returned KRef.
                    Variable ret_var = CreateVariable(return_types[0], null);
                    return_types[0].ref_id = ret_var.ref_id;
                    
                    //builder for expression                                        
                    ExpressionBuilder builder = new ExpressionBuilder();
                    // The expression is marked free of side effects only if every argument
                    // variable is; one argument with side effects clears the flag.
                    if (args.All(arg => GetVariable(arg).HasNoSideEffects))
                        builder.flags |= ExpressionFlags.HasNoSideEffects;

                    //emit builtin function
                    builder.Append("{0}({1}", builtinFunction.mappedName, GetVariable(args[0]));
                    // The generic path writes args[0] as the first argument, so it needs at least
                    // one argument; the rest are appended comma-separated after it.
                    for (int i = 1; i < args.Length; i++)
                        builder.Append(", {0}", GetVariable(args[i]));
                    // The closed call is then assigned to the result variable through
                    // AddAssignmentStatement, which also applies the by-reference cast rewrite.
                    builder.Append(")");

                    //assign result to variable
                    AddAssignmentStatement(ret_var, builder);
                }
                else //custom function, compiler "knows" how to deal with this
                {
                    // Custom generators receive the possibly already converted args and return
                    // their own result references.
                    return_types = builtinFunction.generator(args);                    
                }

                // Both built-in branches return here; the generic one returns one value, and a
                // generator may return any number.
                return return_types;
            }
            // Reached only when neither a built-in nor a user function with this name and argument
            // count was found.
            throw new KernelFunctionGeneratorException("The function `{0}` with {1} argument(s) is not known within the current context!", function_name, args.Length);
        }

        /// <summary>
        /// Removes a leading "struct " (7 characters) from a translated type name, e.g. "struct
        /// foo" becomes "foo"; other names are returned unchanged.
        /// </summary>
        private static string StripStruct(string cppTypeName)
        {
            if (cppTypeName.StartsWith("struct "))            
                return cppTypeName.Substring(7);            
            return cppTypeName;
        }

        /// <summary>
        /// Emits a call through a function value. Argument and output types come from the pointer's
        /// FunctionTypeInfo, and args are written in order with the same output-argument scheme as
        /// direct calls. A constant pointer becomes a direct call to its symbol, while a runtime
        /// pointer is called through its ptr member.
        /// </summary>
        public KRef[] EmitFunctionPointerCall(KRef func, KRef[] args)
        {
            FunctionTypeInfo fti = (FunctionTypeInfo)func.type_info;
            Variable func_var = GetVariable(func);
            KRef[] return_types = Array.ConvertAll(fti.outArgTypes, a => TypeConverter(a));
            ExpressionBuilder builder = new ExpressionBuilder();
            FunctionPointerData fpd = null;

            //access function pointer 
            if (func_var.constant == null)
            {
                // A runtime function value is called through its `ptr` member, with its own `data`
                // member filling the leading closure slot, and is hinted as an indirect call.
                builder.Append("{0}.ptr({1}.data", func_var, func_var);
                ComplexityHint(COMPLEXITY_INDIRECT_CALL);
            }
            else //access function pointer directly
            {
                // A constant pointer names its symbol directly. The closure slot gets NULL when
                // there is no closure, the closure variable itself when it is reference-countable,
                // and otherwise its address.
                fpd = (FunctionPointerData)func_var.constant;
                builder.Append("{0}(", fpd.symbolName);
                if (fpd.closureVars == null)
                    builder.Append("NULL");
                else if (fpd.closureVars.flags.HasFlag(VariableFlags.IsRefCountable))
                    builder.Append("{0}", fpd.closureVars);
                else
                    builder.Append("&{0}", fpd.closureVars);

                // After a direct call is set up, the function variable is released through Discard
                // because the emitted code names the symbol instead of the variable.
                ComplexityHint(COMPLEXITY_DIRECT_CALL);

                //remove reference to func variable (reduce reference count)
                Discard(func_var.data);
            }

            //arguments
            for (int i = 0; i < args.Length; i++)
            {
                // Arguments are not cast here, unlike EmitFunctionCall; their types are passed as
                // given to FunctionArgumentToString.
                Variable arg = GetVariable(args[i]);

                builder.Append(", ");
                // Each argument is formatted against the matching parameter type from the
                // pointer's signature.
                FunctionArgumentToString(builder, arg, fti.inArgTypes[i]);
            }

            //append output parameters (scalars only)
            if (!SupportsSingleReturnValue(fti))
            {
                // Output arguments are created and appended exactly as in EmitFunctionCall:
                // default-initialized, protected-flagged variables passed after the inputs.
                for (int i = 0; i < return_types.Length; i++)
                {                    
                    Variable ret_var = CreateVariable(return_types[i], null);
                    ret_var.flags |= VariableFlags.IsProtected;
                    return_types[i].ref_id = ret_var.ref_id;
                    AddAssignmentStatement(ret_var, "{0}()", (Expression)StripStruct(TranslateTypeName(return_types[i], TypeConverter)));
                    builder.Append(", {0}", ret_var);
                }
            }

            // The argument list is closed before choosing how the call's results are collected.
            builder.Append(")");

            // A constant kernel-function pointer with a closure and kernelNumOutArgs > 0 has its
            // results read back from the closure struct after the call, replacing the return_types
            // built from the signature.
            if (fpd != null && fpd.closureVars != null && fpd.isKernelFunction && fpd.kernelNumOutArgs > 0)
            {
                //legacy kernel functions generate multiple out parameters
                AddMiscStatement(builder);

                //extract multiple return values from struct (kernel functions only)
                return_types = new KRef[fpd.kernelNumOutArgs];
                for (int i = 0; i < return_types.Length; i++)
                {
                    // Output i is taken from the i-th field of the closure struct in field order,
                    // so the first kernelNumOutArgs fields must hold the outputs.
                    return_types[i] = EmitStructFieldRead(fpd.closureVars.data, fpd.closureVars.data.typed_object_def.fields.ElementAt(i).Value);
                }
            }
            else if (SupportsSingleReturnValue(fti))
            {             
                //assign result to variable
                Variable ret_var = CreateVariable(return_types[0], null);
                // The single result variable's ref_id is written back so that the caller's KRef
                // refers to it.
                return_types[0].ref_id = ret_var.ref_id;
                AddAssignmentStatement(ret_var, builder);
            }
            else
            {
                // Results travel through the output variables appended above, so the call stands
                // alone.
                AddMiscStatement(builder);
            }

            // Returns the references collected by whichever of the three result branches ran.
            return return_types;
        }

        /// <summary>
        /// Formats one call argument. A typed-object pointer reference is wrapped as
        /// `static_cast&lt;Class*&gt;(var)`. Otherwise "&amp;" is prepended when the parameter is a
        /// pointer and the value is not; for example, a pointer parameter with a plain struct
        /// variable gives `&amp;v`.
        /// </summary>
        protected void FunctionArgumentToString(ExpressionBuilder builder, Variable var, QTypeInfo argType)
        {
            QTypeInfo varType = var.data.type_info;
            string ptrdecoration = String.Empty;

            if (argType.IsPointer && !varType.IsPointer)
                ptrdecoration = "&";

            if (var.data.type == KTypeId.typed_object && var.data.is_pointerref())
                builder.Append("static_cast<{0}*>({1})", DecorateClassName(var.data.type_info), var);
            else
            {
                builder.Append(ptrdecoration);
                builder.Append(var);
            }
        }

        /// <summary>
        /// Emits the statement for a language keyword. Several keywords only produce code for
        /// NVidia CUDA targets and become a NopStatement elsewhere, and any keyword without a case
        /// throws.
        /// </summary>
        public void EmitKeyword(KeywordTypes keyword, KRef[] args)
        {
            switch (keyword)
            {
                case KeywordTypes.KW_SYNCTHREADS:
				{
					// Targets without the NVidia_CUDA flag get a no-op statement, so no barrier,
					// flag or complexity hint is produced for them.
					if (platformTarget.HasFlag(PlatformTargets.NVidia_CUDA))
					{
						Compiler.SynchronizationBarriers barrierType;
						// The barrier kind comes from the first argument's constant string. It
						// falls back to block when there are no arguments or the text does not
						// parse; a null constant casts to a null string and fails to parse.
						if (Utils.IsNullOrEmpty(args) || !Enum.TryParse<Compiler.SynchronizationBarriers>((string)GetVariable(args[0]).constant, out barrierType))
							barrierType = Compiler.SynchronizationBarriers.block;
                        switch (barrierType)
						{
							case Compiler.SynchronizationBarriers.block: AddMiscStatement("__syncthreads()"); break;
							// Grid barriers also set useRegularGridSynchronization in addition to
							// emitting the grid sync call.
							case Compiler.SynchronizationBarriers.grid: AddMiscStatement("__syncgrid()"); useRegularGridSynchronization = true; break;
							// Among other values, only the zero enum value emits a warp sync; any
							// remaining value emits no statement but still sets the flag and hint
							// below.
							default: if (barrierType == 0) AddMiscStatement("__syncwarp()"); break;
						}
                        // useBlockSynchronization is set for every barrier kind on CUDA, including
                        // grid and warp.
                        useBlockSynchronization = true;
                        ComplexityHint(COMPLEXITY_SYNCHRONIZATION);
                    }
					else
					{			
						statements.Add(new NopStatement { localAddress = this.localAddress });
					}
				}
				break;
                case KeywordTypes.KW_ERROR:
                    {
						// Exactly one string-typed argument is accepted; anything else throws
						// before the exception-handling flag is set.
						if (args.Length != 1 || args[0].type != KTypeId.@string)
							throw new KernelFunctionGeneratorException("error function: only constant string expression is currently supported!");
                        // Marks the function as raising errors before the raise macro is emitted
                        // with the message variable.
                        useExceptionHandling = true;
                        Variable error = GetVariable(args[0]);
                        AddMiscStatement("Q_RAISE_ERROR({0})", error);
                    }
                    break;
                case KeywordTypes.KW_RETURN:
                    {
                        // Only a device function with a single return value returns a value,
                        // namely the variable behind outArgs[0]; kernels and functions with output
                        // arguments emit a bare return.
                        if (functionType == FunctionTypes.DeviceFunction && SupportsSingleReturnValue(outArgs))
                        {
                            Variable ret = GetVariable(outArgs[0].ref_id);
                            AddMiscStatement("return {0}", ret);
                        }
                        else
                        {
                            AddMiscStatement("return");
                        }
                    }
                    break;
                case KeywordTypes.KW_PRINT:
                    {
                        // Builds a printf in two passes: the format string from the argument
                        // types, then the values. Each specifier must match one value from
                        // PrintElement, and complex values need two (x and y).
                        ExpressionBuilder expr = new ExpressionBuilder();
                        // For (iscalar i, cvecX v of length 2) the result is
                        // `printf("%d[%g+%gi,%g+%gi]\n",i,(v0).x,(v0).y,(v1).x,(v1).y)`. No
                        // separator is placed between arguments.
                        expr.Append("printf(\"");

                        for (int i = 0; i < args.Length; i++)
                        {
                            switch (args[i].type)
                            {
                                case KTypeId.scalar:
                                    expr.Append("%g");
                                    break;
                                case KTypeId.iscalar:
                                    expr.Append("%d");
                                    break;
                                case KTypeId.cscalar:
                                    // A complex scalar uses two specifiers, matched by the `.x`
                                    // and `.y` values PrintElement writes.
                                    expr.Append("%g+%gi");
                                    break;
                                case KTypeId.@string:
                                case KTypeId.type_info:
                                    expr.Append("%s");
                                    break;
                                case KTypeId.vecX:
                                case KTypeId.ivecX:
                                case KTypeId.cvecX:
                                    {
                                        expr.Append("[");
                                        // One specifier per vector element, joined by commas
                                        // inside brackets; complex vectors use two specifiers per
                                        // element.
                                        for (int j = 0; j < args[i].length; j++)
                                        {
                                            if (j > 0) expr.Append(",");
                                            if (args[i].type == KTypeId.ivecX)
                                                expr.Append("%d");
                                            else if (args[i].type == KTypeId.vecX)
                                                expr.Append("%g");
                                            else if (args[i].type == KTypeId.cvecX)
                                                expr.Append("%g+%gi");
                                        }
                                        expr.Append("]");
                                        break;
                                    }
                                default:
                                    // Unsupported types throw during the format pass, before any
                                    // value is appended, so PrintElement only ever sees the types
                                    // listed here.
                                    throw new KernelFunctionGeneratorException("print function: variables of type `{0}` can currently not be printed from within kernel/device functions!", args[i].GetTypeInfo().ToString());

                            }
                        }
                        // The doubled backslash puts a `\n` escape into the emitted C source,
                        // followed by the closing quote of the format string.
                        expr.Append("\\n\"");
                        for (int i = 0; i < args.Length; i++)
                        {
                            expr.Append(",");
                            // Values are appended in the same order as the specifiers, each
                            // preceded by a comma.
                            PrintElement(expr, args[i]);
                        }
                        expr.Append(")");                        
                        // The finished call is added as an expression statement terminated by a
                        // semicolon.
                        AddMiscStatement(expr.ToExpression(), true);
                    }
                    break;
                // A default in the middle of the switch does not hide the later cases; C# matches
                // the case labels first and uses default only when none fits.
                default: throw new KernelFunctionGeneratorException("Keyword `{0}` is currently not supported inside {1} functions!", keyword.ToString("F"), functionType != FunctionTypes.DeviceFunction ? "kernel" : "device");
                case KeywordTypes.KW_MEMFENCE:
                {
                    if (platformTarget.HasFlag(PlatformTargets.NVidia_CUDA))
                    {
                        Compiler.MemoryFences fenceType;
                        // The fence kind is parsed like the barrier kind but defaults to grid,
                        // which emits the device-wide thread fence.
                        if (Utils.IsNullOrEmpty(args) || !Enum.TryParse<Compiler.MemoryFences>((string)GetVariable(args[0]).constant, out fenceType))
                            fenceType = Compiler.MemoryFences.grid;
                        switch (fenceType)
                        {
                            case Compiler.MemoryFences.block: AddMiscStatement("__threadfence_block()"); break;
                            case Compiler.MemoryFences.grid: AddMiscStatement("__threadfence()"); break;
                            case Compiler.MemoryFences.system: AddMiscStatement("__threadfence_system()"); break;
                        }
                        // The synchronization complexity hint is added for every CUDA fence, even
                        // when no case above matched.
                        ComplexityHint(COMPLEXITY_SYNCHRONIZATION);
                    }
                    else
                    {
                        // Non-CUDA targets get a no-op, as with barriers.
                        statements.Add(new NopStatement { localAddress = this.localAddress });
                    }
                    break;
                }
                case KeywordTypes.KW_NOP:
                    // An explicit no-op keyword produces a placeholder statement tagged with the
                    // current localAddress.
                    statements.Add(new NopStatement { localAddress = this.localAddress });
                    break;
                case KeywordTypes.KW_CONTINUE:
                    // Loop control is emitted verbatim; its placement inside a loop is not checked
                    // here.
                    AddMiscStatement("continue");
                    break;
                case KeywordTypes.KW_BREAK:
                    AddMiscStatement("break");
                    break;
            }
        }

        /// <summary>
        /// Writes the printf value list for one argument, in the order and count the format pass
        /// expects. type_info is printed as a quoted literal of its compile-time ToString text, not
        /// read at runtime. Types without a case append nothing; the format pass already rejects
        /// them.
        /// </summary>
        private void PrintElement(ExpressionBuilder builder, KRef arg)
        {            
            Variable arg_var = GetVariable(arg);
            switch (arg.type)
            {
                case KTypeId.scalar:
                case KTypeId.iscalar:
                case KTypeId.@string:
                    builder.Append(arg_var);
                    break;
                case KTypeId.cscalar:
                    // A complex scalar is written as its x then y components, matching "%g+%gi".
                    builder.Append("({0}).x,({0}).y", arg_var);
                    break;
                case KTypeId.vecX:
                case KTypeId.ivecX:
                case KTypeId.cvecX:
                    // Vector elements are read one by one through GetVectorIndexer; complex
                    // elements expand into their x and y parts.
                    for (int i = 0; i < arg.length; i++)
                    {
                        if (i > 0) builder.Append(",");
                        if (arg.type == KTypeId.cvecX)
                            builder.Append("({0}).x,({0}).y", GetVectorIndexer(arg_var, i, IndexerTypes.Get));
                        else
                            builder.Append(GetVectorIndexer(arg_var, i, IndexerTypes.Get));
                    }
                    break;
                case KTypeId.type_info:
                    builder.Append("\"{0}\"", arg.type_info.ToString());
                    break;
            }
        }

        /// <summary>
        /// All assignment overloads end in the Expression version, so every assignment gets the
        /// by-reference rewrite and the definition tracking.
        /// </summary>
        protected void AddAssignmentStatement(Variable ret, ExpressionFlags flags, string value, params Expression[] args)
        {
            AddAssignmentStatement(ret, new ParametricExpression(value, flags, args));
        }

        protected void AddAssignmentStatement(Variable ret, string value, params Expression[] args)
        {
            // The string-only overload uses default expression flags.
            AddAssignmentStatement(ret, ExpressionFlags.Default, value, args);
        }

        protected void AddAssignmentStatement(Variable ret, Expression expr)
        {
            // By-reference vector or typed-object variables are rewritten into explicit reference
            // casts before the statement is built.
            expr = CppTypeInfWorkaround(expr);
            AssignmentStatement statement = new AssignmentStatement(ret, expr) { localAddress = this.localAddress };
            // The statement is added first and then, if the target has no definition yet and is
            // not an input argument, recorded as its definition. Later assignments leave the
            // definition unchanged.
            statements.Add(statement);

            //the first assignment defines the variable (input arguments are defined elsewhere)
            if (ret.definition == null && (ret.flags & VariableFlags.IsInputArg) == 0)
                ret.definition = statement;
        }

        /// <summary>
        /// A by-reference variable of vecX or typed-object type becomes `((Type&amp;)var)`, with
        /// placeholder {1} the translated type and {0} the variable. Parametric expressions are
        /// walked recursively unless they suppress the rewrite; other expressions are returned
        /// unchanged.
        /// </summary>
        private Expression CppTypeInfWorkaround(Expression expr)
        {
            VariableRefExpression varRef = expr as VariableRefExpression;
            if (varRef != null && varRef.variable.byRef)
            {
                if (varRef.variable.data.is_vecX() || varRef.variable.data.is_typedobject())
                    return new ParametricExpression("(({1}&){0})", varRef, (Expression)TranslateTypeName(varRef.variable.data, TypeConverter));
            }

            ParametricExpression parametric = expr as ParametricExpression;
            if (parametric != null && !parametric.HasSuppressCppWorkaround())
            {
                // Each child is replaced by its rewritten form in the Children array, and the
                // parent expression itself is returned.
                Expression[] children = parametric.Children;
                for (int i = 0; i < children.Length; i++)
                    children[i] = CppTypeInfWorkaround(children[i]);
            }
            return expr;
        }

        protected void AddMiscStatement(string value, bool requiresSemiColon, params Expression[] args)
        {
            // Builds a parametric expression from the format and arguments, tagged with the
            // current localAddress.
            statements.Add(new MiscStatement(new ParametricExpression(value, args), requiresSemiColon) { localAddress = this.localAddress });
        }

        protected void AddMiscStatement(string value, params Expression[] args)
        {
            // The string overload with arguments always asks for a terminating semicolon.
            AddMiscStatement(value, true, args);
        }

        protected void AddMiscStatement(Expression expr, bool requiresSemiColon = true)
        {
            // Wraps an already built expression, such as the printf call, with a semicolon by
            // default.
            statements.Add(new MiscStatement(expr, requiresSemiColon) { localAddress = this.localAddress });
        }

        protected void AddMiscStatement(string value)
        {
            // Uses the format text as-is with an empty argument list.
            statements.Add(new MiscStatement(value, new Expression[0]) { localAddress = this.localAddress });
        }

        protected void AddCondMiscStatement(string value, Predicate<MiscStatement> condition)
        {
            // Like the plain overload, but attaches the predicate as the statement's filter.
            statements.Add(new MiscStatement(value, new Expression[0]) { localAddress = this.localAddress, filter = condition });
        }
    }
}
