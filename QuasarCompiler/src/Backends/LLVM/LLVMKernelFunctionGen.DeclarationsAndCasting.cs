/*
 * Emits the LLVM IR for a kernel or device function through a stack-based emitter, `gen`: operands
 * are pushed, emit calls consume them and leave a result, and `gen.Pop()` or `gen.tag()` turns
 * that result into a value reference registered with `MakeRef`. DeclareFunction builds the
 * function descriptor and the LLVM argument lists, the Emit*Argument calls append named arguments,
 * and EndFunctionHeader or EndFunction opens the body through BeginFunctionHelper. While the body
 * is emitted, SetLocalAddress opens basic blocks and closes switches at instruction addresses, and
 * the other methods emit constants, local variables, casts, matrix element reads and zero default
 * values. EndFunction then emits the return and fills the descriptor's flags, platform targets and
 * complexity from state gathered during emission, such as shared-memory, synchronization and
 * dynamic-memory use, kernel dimensions and statement count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static LLVM.Generated.Core;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.TypeSystem;


namespace Quasar.Compiler.Backends.LLVM
{
    public partial class LLVMKernelFunctionGen : IKernelFunctionGenerator, IDisposable
    {
        #region Function Declaration

        /// <summary>
        /// Closes the current function and returns `function_descriptor` (the same object as `fd`),
        /// after completing it from state gathered while the body was emitted. Any step here that
        /// sets `useDynamicMem`, such as a typed-object-to-pointer cast, must already have
        /// happened.
        /// </summary>
        public FunctionDescriptor EndFunction(KRef[] retValues)
        {
            FunctionDescriptor fd = this.function_descriptor;
            // A function whose header was never closed has no body yet (`kernel_ref` is still
            // null), so the body is opened here before the return is emitted into it.
            if (this.kernel_ref == null)
                BeginFunctionHelper(false);
            EmitReturn(retValues);

            // Kernels and ordinary functions are closed by different generator calls, and the
            // return has to be emitted before either one.
            if (fd.functionType == FunctionTypes.KernelFunction)
                gen.endKernel();
            else
                gen.endFunction();
                        
            if (useSharedMem == true)
                fd.flags |= Quasar.Computations.FunctionFlags.UseSharedMemory;

            if (useSynchronization == true)
                fd.flags |= Quasar.Computations.FunctionFlags.UseSynchronization;

            if (useDynamicMem)
                fd.flags |= Quasar.Computations.FunctionFlags.UseDynamicMemory;

            // Only dimension counts 1 and 2 map to a flag; any other `kernelDims` value leaves
            // both Univariate and Bivariate unset.
            if (this.kernelDims == 1)
                fd.flags |= Quasar.Computations.FunctionFlags.Univariate;
            else if (this.kernelDims == 2)
                fd.flags |= Quasar.Computations.FunctionFlags.Bivariate;


            if (num_statements > COMPLEXITY_SYNCHRONIZATION)
                ComplexityHint(COMPLEXITY_TEN_STATEMENTS);

            if (useDynamicMem)
                ComplexityHint(COMPLEXITY_DYNAMIC_MEMORY);

            // The targets start as the full PlatformTarget value and are only narrowed below.
            fd.platformTargets = PlatformTarget;
            fd.complexity_level = functionComplexity;

            if(useDynamicMem)
            {
                // When dynamic memory was used and the current target is an OpenCL one, both
                // OpenCL targets are removed. For example, on Generic_OpenCL a function that
                // allocated in a cast loses NVidia_OpenCL and Generic_OpenCL but keeps every other
                // target bit.
                if (this.target == LLVMTarget.Generic_OpenCL || this.target == LLVMTarget.NVidia_OpenCL)
                    fd.platformTargets &= ~(PlatformTargets.NVidia_OpenCL | PlatformTargets.Generic_OpenCL);
            }

            // Without `checkErrors`, CheckError is still set when any input argument or closure
            // field carries the dynamic modifier, either on itself or on its element type.
            if (checkErrors)
                fd.flags |= Quasar.Computations.FunctionFlags.CheckError;
            else
            {
                //if any input argument is pointer, dynamic array, dictionary or queue, exception handling shold be used              
                if (inArgs.Any(a => (a.type.modifiers & AccessModifiers.dynamic) > 0 || (a.type.GetTypeInfo().GetElementType().access_modifier & AccessModifiers.dynamic) != 0)
                     || this.closureTypeInfo.fields.Any(f => (f.Value.type.access_modifier & AccessModifiers.dynamic) > 0 || (f.Value.type.GetElementType().access_modifier & AccessModifiers.dynamic) != 0))
                    fd.flags |= Quasar.Computations.FunctionFlags.CheckError;
            }

            
            // Kernels need nothing more. For any other function, a global named "p" plus the
            // symbol name is declared in the generic address space and initialised with
            // `kernel_ref`, typed from that reference; for example, symbol `foo` gives global
            // `pfoo`.
            if (function_descriptor.functionType == FunctionTypes.KernelFunction)
            {
            }
            else
            {
                string pKernelName = "p" + fd.symbol_name;
                var type = gen.typeOf(kernel_ref);
                gen.declGlobalWithValue(type, pKernelName, kernel_ref, AddressSpace.Generic, false);
            }
            return function_descriptor;                        
        }

        /// <summary>
        /// Creates the generator on first use, then builds the descriptor from the signature with
        /// unnamed arguments. It also fills `inArgs` and `outArgs` with LLVM argument declarations
        /// that have null names, where struct-typed arguments are flagged StructByPointer. The body
        /// is opened at the end with `BeginFunctionHelper(true)`, whereas EndFunctionHeader passes
        /// false.
        /// </summary>
        public void DeclareFunction(string context_name, string function_name, FunctionTypeInfo functionSignature, Quasar.Computations.FunctionFlags functionFlags, TypedObjectInfo closureVars)
        {

            if (gen==null)
                InitializeGenerator();
            this.function_descriptor = new FunctionDescriptor {  
                contextName = context_name, name = function_name, typeInfo = functionSignature, flags = functionFlags, closureVars = closureVars,
                inArgs = functionSignature.inArgTypes.Map(t => new Quasar.Computations.ArgumentDecl(string.Empty, t)),
                outArgs = functionSignature.outArgTypes.Map(t => new Quasar.Computations.ArgumentDecl(string.Empty, t))
            };
            // Each signature type is converted to a KRef once, and that KRef provides both the
            // LLVM type and the struct check.
            this.inArgs = new List<ArgumentDecl>(functionSignature.inArgTypes.Select(argType =>
            {
                var argKRef = this.TypeConverter(argType);
                return new ArgumentDecl
                    (new LLVMArgumentDecl(this.ConvertType(argKRef), 
                                      argKRef,
                                      null,
                                      this.IsStruct(argKRef) ? LLVMArgumentFlags.StructByPointer : LLVMArgumentFlags.None), 
                    argKRef);
            }));

            this.outArgs = new List<ArgumentDecl>(functionSignature.outArgTypes.Select(argType =>
            {
                var argKRef = this.TypeConverter(argType);
                return new ArgumentDecl(new LLVMArgumentDecl(this.ConvertType(argKRef), 
                                                             argKRef, 
                                                             null,
                                                             this.IsStruct(argKRef) ? LLVMArgumentFlags.StructByPointer : LLVMArgumentFlags.None), 
                    argKRef);
            }));
            this.BeginFunctionHelper(true);
        }

        /// <summary>
        /// Discards the function in progress through the generator; no descriptor state is reset
        /// here.
        /// </summary>
        public void CancelFunction()
        {
            gen.cancelFunction();
        }

        #endregion

        #region Instructions

        /// <summary>
        /// Records the current instruction address before anything else. A switch whose end was
        /// registered at this address is closed first, and its marker is removed so it closes only
        /// once. Only after that, if a branch targets this address, does its basic block begin, so
        /// the next instructions land in the new block.
        /// </summary>
        public void SetLocalAddress(int ip)
        {
            local_address = ip;
            ValueRef module_end;
            if (switchEndMarkers.TryGetValue(ip, out module_end))
            {
                gen.endSwitch(module_end);
                switchEndMarkers.Remove(ip);
            }
            if(referencedLabels.Contains(ip))
            {
                var bblock_label = GetBranchLabel(ip);
                gen.beginBlock(bblock_label, true, true);
            }
        }


        /// <summary>
        /// Only the end of the range goes to the generator as the debug location; the full range is
        /// kept in `debugLineNumber`.
        /// </summary>
        public void SetLineNumber(LineNumberRange lineNumber)
        {
            debugLineNumber = lineNumber;
            var t = lineNumber.end;
            gen.debugLocation(t);
        }

        /// <summary>
        /// Opens the function body with `false`. EndFunction does the same if this was never
        /// called.
        /// </summary>
        public void EndFunctionHeader()
        {
            BeginFunctionHelper(false);
        }

        #endregion

        #region Declaration

        /// <summary>
        /// Wraps whatever the last emit left on the stack as a non-by-reference integer scalar.
        /// </summary>
        KRef EmitIntScalarValue()
        {
            return MakeRef(new KRef(KTypeId.iscalar), gen.Pop(), false);
        }

        

        /// <summary>
        /// Registers a named input argument. The new reference's id is written back into the
        /// caller's `type` KRef and returned. The argument index is `inArgs.Count-1`, computed
        /// before the new declaration is appended. Struct types are passed as StructByPointer
        /// unless the small-vector rule below rewrites the declaration.
        /// </summary>
        public KRefId EmitInputArgument(string arg_name, KRef type)
        {
            InArgValueRef valueRef = new InArgValueRef(inArgs.Count-1, type, arg_name, this);
            KRef var_ref = MakeRef(valueRef);
            type.ref_id = var_ref.ref_id;

            var llvmIntArg = new LLVMArgumentDecl(this.ConvertType(type),
                                      type,
                                      arg_name,
                                      this.IsStruct(type) ? LLVMArgumentFlags.StructByPointer : LLVMArgumentFlags.None);

            var inArgDecl = new ArgumentDecl(llvmIntArg, type);
            // Small vectors that are not const are lowered to a pointer argument (a const one is
            // passed by value, as CpuEngine.NativeCall passes them, and so are pos and the other
            // special arguments, which the kernel wrapper passes by value, and on OpenCL every
            // small vector of a kernel, which the OpenCL device sets element by element), so the
            // by-reference flag is cleared and the value reference is told to load through the pointer.
            if (type.is_vecX() && (type.modifiers & (AccessModifiers.@ref | AccessModifiers.@const)) == 0 && !KernelFunctionDefs.IsSpecialArg(arg_name)
                && !(function_descriptor.functionType == FunctionTypes.KernelFunction && (target == LLVMTarget.NVidia_OpenCL || target == LLVMTarget.Generic_OpenCL)))
            {
                inArgDecl.llvm.type = gen.pointerType(null, inArgDecl.llvm.type, AddressSpace.Default);
                inArgDecl.llvm.flags &= ~LLVMArgumentFlags.StructByPointer;
                valueRef.isByrefVecXArg = true;
            }

            inArgs.Add(inArgDecl);
                        
            return type.ref_id;
        }

        /// <summary>
        /// Same pattern as EmitInputArgument but without the small-vector pointer lowering: the
        /// index is taken before the append, and the id is written into `type` and returned. An
        /// output with a fixed matrix size raises the function's complexity hint.
        /// </summary>
        public KRefId EmitOutputArgument(string arg_name, KRef type)
        {
            type.ref_id = MakeRef(new OutArgValueRef(outArgs.Count - 1, type, arg_name)).ref_id;
            if(type.type_info!=null && type.type_info.fixedMatrixSize!=null)
                ComplexityHint(COMPLEXITY_FIXED_SIZED_MATRICES);
            outArgs.Add(new ArgumentDecl(new LLVMArgumentDecl(this.ConvertType(type),
                                             type,
                                             arg_name,
                                             this.IsStruct(type) ? LLVMArgumentFlags.StructByPointer : LLVMArgumentFlags.None), type));
            
            return type.ref_id;
        }

        

        /// <summary>
        /// Fails through Contract with the given message when `name` is not a closure field.
        /// Otherwise the variable's index is the field's position in `closureTypeInfo.fields`.
        /// </summary>
        public KRefId EmitClosureVariable(string name, KRef type)
        {
            Contract(closureTypeInfo.fields.ContainsKey(name), "Closure variable `{0}` not defined!", name);
            int varIdx = closureTypeInfo.fields.IndexOf(name);

            return MakeRef(new ClosureVariableRef(type, varIdx, this, name)).ref_id;
        }

        #endregion

        #region Data values

        /// <summary>
        /// Each EmitConstant overload pushes an LLVM constant, pops it right away, and keeps both
        /// the LLVM value and the source value in a ConstantRef, typed scalar, iscalar, cscalar or
        /// string to match the overload.
        /// </summary>
        public KRef EmitConstant(double value)
        {            
            gen.constScalar(value);
            return MakeRef(new ConstantRef(new KRef(KTypeId.scalar), gen.Pop(), value));
        }

        public KRef EmitConstant(int value)
        {
            gen.constInt(value);
            return MakeRef(new ConstantRef(new KRef(KTypeId.iscalar), gen.Pop(), value));
        }

        public KRef EmitConstant(Complex value)
        {
            gen.constComplex(value);
            return MakeRef(new ConstantRef(new KRef(KTypeId.cscalar), gen.Pop(), value));
        }

        public KRef EmitConstant(String value)
        {
            
            gen.constString(value);
            return MakeRef(new ConstantRef(new KRef(KTypeId.@string), gen.Pop(), value));
        }

        #endregion

        #region Variables

        /// <summary>
        /// Each definition counts as a statement, and EndFunction reads that count for its
        /// complexity hint. Vector, matrix and cube values are returned as their existing
        /// reference, with no storage allocated. Every other type gets a stack slot named after the
        /// variable, and the current value is stored into it.
        /// </summary>
        public KRef EmitVariableDef(string name, KRefId varId, bool releaseOldValue)
        {
            this.num_statements++;
            Ref a = GetRef(varId);
            if (a.data.type == KTypeId.vec || a.data.type == KTypeId.mat 
                || a.data.type == KTypeId.cube || a.data.type == KTypeId.ncube
                || a.data.type == KTypeId.vec
                || a.data.type == KTypeId.mat || a.data.type == KTypeId.cube
                || a.data.type == KTypeId.ncube 
                )
            {
                return a.data;
            }
            else
            {
                gen.alloc(ConvertType(a.data));
                gen.name(name);

                // The slot is tagged before the value is pushed, so the new VariableRef refers to
                // the allocation rather than the stored value.
                var varRef = MakeRef(new VariableRef(a.data, gen.tag()));
                // The name is recorded on the source reference, and GetRefInfo reports it later.
                a.originalVarName = name;
                a.pushTo(gen);
                gen.store();

                return varRef;
            }
        }

        /// <summary>
        /// Only the original variable name is exposed; it is null when the reference never went
        /// through EmitVariableDef.
        /// </summary>
        public KRefInfo GetRefInfo(KRef arg)
        {
            Ref a = GetRef(arg);
            return new KRefInfo { originalVarName = a.originalVarName };
        }

        #endregion
        #region Casting

        /// <summary>
        /// Pushes the vector value and an allocation, then casts a pointer to the element pointer
        /// type for vecX, ivecX or cvecX; no cast is emitted for any other type. The element count
        /// is pushed last, and MakeMatrix is called with one dimension, the element type and
        /// `false`.
        /// </summary>
        KRef EmitCastToStaticVector(KRef arg)
        {
            Ref a = GetRef(arg);
            a.pushTo(gen);
            gen.alloc();

            switch (arg.type)
            {
                case KTypeId.vecX:
                    gen.constPointerCast(gen.pscalar_TYPE);
                    break;
                case KTypeId.ivecX:
                    gen.constPointerCast(gen.pint_TYPE);
                    break;
                case KTypeId.cvecX:
                    gen.constPointerCast(gen.pcomplex_TYPE);
                    break;
            }
            gen.constInt32(arg.length);

            return MakeMatrix(1, arg.get_elem_type().type, false);
        }

        /// <summary>
        /// Copies a small vector into newly allocated memory and turns it into a one-dimensional
        /// dynamic matrix. The byte count is element size times length: `scalar_SIZE*length` for
        /// vecX, `4*length` for ivecX and `scalar_SIZE*2*length` for cvecX. For example, with
        /// `scalar_SIZE` of 4, a cvecX of length 3 requests 24 bytes.
        /// </summary>
        KRef EmitCastToDynamicVector(KRef arg)
        {
            Ref a = GetRef(arg);
            TypeRef dynVecPtrType;
            // The value is pushed and popped right away only to read its LLVM type, which is used
            // for the pointer that the vector is stored through.
            a.pushTo(gen);
            dynVecPtrType = gen.typeOf(gen.Pop());

            switch (arg.type)
            {
                case KTypeId.vecX:
                    gen.constInt32((int)gen.scalar_SIZE * arg.length);
                    gen.func.memAlloc();
                    gen.bitCast(gen.pscalar_TYPE);
                    gen.name("cast_dynvec");
                    // The allocation is duplicated: one copy is cast to a pointer to the vector
                    // type and consumed by the store, and the other stays on the stack as the
                    // matrix data pointer, followed by the length.
                    gen.dup();
                    gen.bitCast(gen.pointerType(null, dynVecPtrType, AddressSpace.Default));
                    a.pushTo(gen);
                    gen.store();
                    gen.constInt32(arg.length);
                    arg = MakeMatrix(1, KTypeId.scalar, true);
                    break;
                case KTypeId.ivecX:
                    gen.constInt32(4 * arg.length);
                    gen.func.memAlloc();
                    gen.bitCast(gen.pint_TYPE);
                    gen.name("cast_dynvec");
                    gen.dup();
                    gen.bitCast(gen.pointerType(null, dynVecPtrType, AddressSpace.Default));
                    a.pushTo(gen);
                    gen.store();
                    gen.constInt32(arg.length);
                    arg = MakeMatrix(1, KTypeId.iscalar, true);
                    break;
                case KTypeId.cvecX:
                    gen.constInt32((int)gen.scalar_SIZE * 2 * arg.length);
                    gen.func.memAlloc();
                    gen.bitCast(gen.pcomplex_TYPE);
                    gen.name("cast_dynvec");
                    gen.dup();
                    gen.bitCast(gen.pointerType(null, dynVecPtrType, AddressSpace.Default));
                    a.pushTo(gen);
                    gen.store();
                    // The length pushed for a complex vector counts complex elements, not
                    // scalars: length 3 gives 3.
                    gen.constInt32(arg.length);
                    arg = MakeMatrix(1, KTypeId.cscalar, true);
                    break;
            }

            // Any type other than the three small-vector kinds is returned unchanged, with no
            // allocation.
            return arg;
        }

        /// <summary>
        /// Branches are tried in order and the first match wins. Most branches leave the converted
        /// value on the stack and fall through to the final MakeRef. The typed-object,
        /// int-precision, same-type and scalar-precision branches return early. Complex-to-real
        /// casts and any unmatched pair throw KernelFunctionGeneratorException, and `castType`
        /// tells the caller which kind of conversion happened.
        /// </summary>
        public KRef EmitCast(KRefId varId, KRef tgtType, out CastTypes castType)
        {

            Ref thisRef = GetRef(varId);

            KTypeId argBaseType = thisRef.data.type;
            KTypeId tgtBaseType = tgtType.type;

                // A typed-object value cast to its pointer form is copied to the heap. The source
                // struct size is allocated, the allocation is cast to the target pointer type and
                // tagged as the result, and the value is stored into it. `useDynamicMem` is set so
                // that EndFunction can mark the function and adjust its targets.
                if (tgtType.type == KTypeId.typed_object && thisRef.data.type == KTypeId.typed_object && tgtType.is_pointerref() && !thisRef.data.is_pointerref())
                {
                    //malloc memory                
                    TypeRef llvm_cast_type_ptr = ConvertType(thisRef.data);
                    TypeRef llvm_cast_tgt_ptr = ConvertType(tgtType);

                    gen.sizeOf(llvm_cast_type_ptr);
                    gen.downcastToInt();
                    gen.func.memAlloc();
                    gen.name("castptr");
                    gen.bitCast(llvm_cast_tgt_ptr);
                    var v = gen.tag();
                    thisRef.pushTo(gen);
                    gen.store();
                    this.useDynamicMem = true;
                    castType = CastTypes.DynamicMemory;
                    return MakeRef(tgtType, v, false);
                }
                // INT to INT conversion
                else if (thisRef.data.type == KTypeId.iscalar && tgtType.type == KTypeId.iscalar && tgtType.precision != thisRef.data.precision)
                {
                    thisRef.pushTo(gen);
                    gen.i2i(ConvertType(tgtType));
                    castType = CastTypes.IntToIntConversion;
                    return MakeRef(tgtType, gen.Pop(), false);
               }
            // same type
            // conversion not needed
            else if (thisRef.data.SameType(tgtType))
            {
                castType = CastTypes.None;
                return thisRef.data;
            }
            // SCALAR to SCALAR
            else if (argBaseType == KTypeId.scalar && tgtBaseType == KTypeId.iscalar)
            {
                castType = CastTypes.ScalarToIntConversion;
                thisRef.pushTo(gen);
                gen.f2i(ConvertType(tgtType), IsSigned(tgtType));
            }
            else if (argBaseType == KTypeId.iscalar && tgtBaseType == KTypeId.scalar)
            {
                castType = CastTypes.IntToScalarConversion;
                thisRef.pushTo(gen);
                gen.i2f(ConvertType(tgtType), IsSigned(thisRef.data));
            }
            else if (argBaseType == KTypeId.iscalar && tgtBaseType == KTypeId.iscalar)
            {
                castType = CastTypes.IntToIntConversion;
                thisRef.pushTo(gen);
                gen.i2i(ConvertType(tgtType));
            }
            else if (argBaseType == KTypeId.iscalar && tgtBaseType == KTypeId.cscalar)
            {
                // The integer is first converted to a signed scalar and then paired with a 0.0
                // imaginary part to build the complex value.
                castType = CastTypes.ScalarToComplexConversion;
                thisRef.pushTo(gen);
                gen.i2f(gen.scalar_TYPE, true);
                gen.constScalar(0.0);
                gen.func.complex();
            }
            else if (argBaseType == KTypeId.scalar && tgtBaseType == KTypeId.cscalar)
            {
                castType = CastTypes.ScalarToComplexConversion;                             
                thisRef.pushTo(gen);
                gen.constScalar(0.0);                                   
                gen.func.complex();
            }                
            else if (argBaseType == KTypeId.ivecX && tgtBaseType == KTypeId.vecX)
            {
                // Lengths must match or Contract fails. Each element is read, converted and left
                // on the stack, and make_vecX then packs `length` values; for example, an ivecX of
                // length 3 pushes three scalars that form a vecX of length 3.
                Contract(thisRef.data.length == tgtType.length, "Conversion from integer to float: vector length should match!");
                castType = CastTypes.IntToScalarConversion;
                for (int i=0;i< thisRef.data.length; i++)
                {
                    thisRef.pushTo(gen);
                    gen.readVecX(i);
                    
                    gen.i2f(gen.scalar_TYPE, IsSigned(thisRef.data));
                }
                gen.make_vecX(ConvertType(tgtType), thisRef.data.length,false);

            }
            else if (argBaseType == KTypeId.vecX && tgtBaseType == KTypeId.ivecX)
            {
                Contract(thisRef.data.length == tgtType.length, "Conversion from float to integer: vector length should match!");
                castType = CastTypes.ScalarToIntConversion;
                for (int i = 0; i < thisRef.data.length; i++)
                {                    
                    thisRef.pushTo(gen);
                    gen.readVecX(i);                    
                    // Every element is converted to `gen.int_TYPE` as signed, whatever the
                    // target's precision.
                    gen.f2i(gen.int_TYPE, true);
                }
                gen.make_vecX(ConvertType(tgtType), thisRef.data.length, false);

            }                
            else if ((argBaseType == KTypeId.vecX || argBaseType == KTypeId.ivecX) && tgtBaseType==KTypeId.cvecX)
            {                
                // Each element pushes its real part followed by a 0.0 imaginary part, so a
                // length-2 vector pushes r0, 0, r1, 0 before make_vecX packs it with the complex
                // flag set.
                castType = CastTypes.ScalarToComplexConversion;
                for (int i = 0; i < thisRef.data.length; i++)
                {
                    thisRef.pushTo(gen);
                    gen.readVecX(i);
                    if(argBaseType==KTypeId.ivecX)
                        gen.i2f(gen.scalar_TYPE, IsSigned(thisRef.data));
                    gen.constScalar(0.0);                    
                }                                
                gen.make_vecX(ConvertType(tgtType), thisRef.data.length, true);
            }
            else if(argBaseType == KTypeId.cscalar && (tgtBaseType == KTypeId.scalar || tgtBaseType == KTypeId.iscalar))
            {
                throw new KernelFunctionGeneratorException("Conversion from `{0}` to `{1}` is not supported!", argBaseType.ToString(), tgtBaseType.ToString());
            }
            else if(argBaseType == KTypeId.scalar && tgtBaseType == KTypeId.scalar && (thisRef.data.precision &  Quasar.TypeSystem.QTypeInfo.Flags.PrecisionMask) != (tgtType.precision & Quasar.TypeSystem.QTypeInfo.Flags.PrecisionMask))
            {
                thisRef.pushTo(gen);
                castType = CastTypes.PrecisionConversion;
                return MakeRef(tgtType, gen.Pop(),false);
            }
            else
            {
                throw new KernelFunctionGeneratorException("LLVM automatic conversion from `{0}` to `{1}` still needs to be implemented!", thisRef.data.GetTypeInfo(), tgtType.GetTypeInfo());
            }

            return MakeRef(tgtType, gen.Pop(), false);
        }
        #endregion

        #region Matrix and Vector Access

        /// <summary>
        /// Leaves the data pointer of a matrix or vector on the stack.
        /// </summary>
        void EmitMatrixDataPtr(KRef matrix)
        {
            EmitMatrixDataPtr(GetRef(matrix));
        }

        void EmitMatrixDataPtr(Ref matrixRef)
        {
            // A value with `length > 1` is a small vector, so it is pushed by reference and its
            // first element is read through that reference. Otherwise the matrix struct is pushed
            // and field 0 is read as the data pointer.
            if (matrixRef.data.length > 1) matrixRef.pushRefTo(gen); else matrixRef.pushTo(gen);
            if (matrixRef.data.length > 1)
            {
                gen.readVecXIndirectByRef(0);
                gen.name("vec_ptr");                
            }
            else if(matrixRef.data.num_dims<=3)
            {
                // Names are chosen by dimension count: 2 dimensions gives "mat" and "mat_ptr", and
                // 5 dimensions (the else branch) gives "cube5" and "cube5_ptr".
                gen.name(new string[] { "vec", "mat", "cube" }[matrixRef.data.num_dims - 1]);
                gen.readStructField(0);
                gen.name(new string[] { "vec_ptr", "mat_ptr", "cube_ptr" }[matrixRef.data.num_dims - 1]);
            } else {
                gen.name($"cube{matrixRef.data.num_dims}");
                gen.readStructField(0);
                gen.name($"cube{matrixRef.data.num_dims}_ptr");
            }
        }

        /// <summary>
        /// Replaces the modifiers on the reference's shared data and returns the old ones so the
        /// caller can restore them.
        /// </summary>
        public AccessModifiers ChangeAccessModifier(KRef matrix, AccessModifiers newModifiers)
        {
            Ref thisRef = GetRef(matrix);

            AccessModifiers oldModifiers = thisRef.data.modifiers;
            thisRef.data.modifiers = newModifiers;
            return oldModifiers;
        }

        /// <summary>
        /// Small real or integer vectors with a single index use a direct element read, and cvecX
        /// uses readCVecX. Both first convert the index to an integer. Matrices indexed with
        /// exactly `num_dims` indices go through boundary handling, and any other combination
        /// throws.
        /// </summary>
        public KRef EmitMatrixElementRead(KRef matrix, KRef[] indices)
        {
            Ref thisRef = GetRef(matrix);

            //1d vector
            if ((matrix.type == KTypeId.vecX || matrix.type == KTypeId.ivecX) && indices.Length == 1)
            {
                Ref[] indexRefs = new Ref[] { GetRef(indices[0]) };
                EmitIndexIntegerConversion(indexRefs);
                Ref indexRef = indexRefs[0];
                                
                thisRef.pushTo(gen);
                indexRef.pushTo(gen);
                gen.readVecX();
                gen.name("vec_el");

                return MakeRef(matrix.get_elem_type(), gen.Pop(), false);
            }
            else if(matrix.type == KTypeId.cvecX && indices.Length == 1)
            {
                Ref[] indexRefs = new Ref[] { GetRef(indices[0]) };
                EmitIndexIntegerConversion(indexRefs);
                Ref indexRef = indexRefs[0];

                thisRef.pushTo(gen);
                indexRef.pushTo(gen);
                gen.readCVecX(true);
                gen.name("cvec_el");

                return MakeRef(matrix.get_elem_type(), gen.Pop(), false);
            }
            else if (matrix.num_dims == indices.Length)
            {                
                Ref[] indexRefs = new Ref[indices.Length];
                for (int i = 0; i < indexRefs.Length; i++)
                {
                    indexRefs[i] = GetRef(indices[i]);
                }
                EmitIndexIntegerConversion(indexRefs);
                // The data pointer is emitted before the boundary check and the index calculation,
                // and the aligned read inside the phi uses both.
                EmitMatrixDataPtr(matrix);
                
                ValueRef x_phi_ref = EmitIndexBoundaryHandling(matrix, indexRefs);
                // For example, 2 dimensions gives "mat_el" and 4 dimensions gives "cube4_el".
                string el_name = matrix.num_dims > 3 ? $"cube{matrix.num_dims}_el" : new string[] { "vec_el", "mat_el", "cube_el" }[matrix.num_dims - 1];
                EmitIndexCalculation(matrix, indexRefs);
                KRef resultType = matrix.get_elem_type();

                // The phi picks the aligned read when the boundary condition holds, and otherwise
                // the zero default of the element type, so out-of-range reads yield zero rather
                // than memory.
                gen.GeneratePhiExpression(x_phi_ref,
                    ifAction: () =>
                    {
                        gen.readVecAligned();
                    },
                    elseAction: () =>
                    {
                        EmitDefaultValue(resultType);
                    }, name: el_name, resultType: ConvertType(resultType), supportsHighLevelControlFlow: SupportsHighlevelControlFlow());
                bool byref_type = false;
                // A non-scalar element is spilled to a stack slot and returned as a by-reference
                // value.
                if(!resultType.is_scalar())
                    {
                    gen.alloc();
                    byref_type = true;
                }
                    

                return MakeRef(matrix.get_elem_type(), gen.Pop(), byref_type);
            } 
            throw new KernelFunctionGeneratorException("Not implemented matrix element read");
        }

        /// <summary>
        /// Pushes the zero or empty value of type `k`, recursing into typed-object fields. It is
        /// used as the out-of-bounds result of matrix reads, and any type not listed throws.
        /// </summary>
        private void EmitDefaultValue(KRef k)
        {
            switch(k.type)
            {
                case KTypeId.iscalar:
                    // The zero constant is sized from the integer precision bits. For example,
                    // Integer_uint16 pushes a 16-bit zero, and a precision outside the listed ones
                    // falls back to `constInt(0)`.
                    switch(k.precision & Quasar.TypeSystem.QTypeInfo.Flags.Integer_PrecisionMask)
                    {
                        case Quasar.TypeSystem.QTypeInfo.Flags.Integer_uint8:
                            gen.constUInt8(0);
                            break;
                        case Quasar.TypeSystem.QTypeInfo.Flags.Integer_uint16:
                            gen.constUInt16(0);
                            break;
                        case Quasar.TypeSystem.QTypeInfo.Flags.Integer_uint32:
                            gen.constUInt32(0);
                            break;
                        case Quasar.TypeSystem.QTypeInfo.Flags.Integer_uint64:
                            gen.constUInt64(0);
                            break;
                        case Quasar.TypeSystem.QTypeInfo.Flags.Integer_int8:
                            gen.constInt8(0);
                            break;
                        case Quasar.TypeSystem.QTypeInfo.Flags.Integer_int16:
                            gen.constInt16(0);
                            break;
                        case Quasar.TypeSystem.QTypeInfo.Flags.Integer_int32:
                            gen.constInt32(0);
                            break;
                        case Quasar.TypeSystem.QTypeInfo.Flags.Integer_int64:
                            gen.constInt64(0);
                            break;
                        default:
                            gen.constInt(0);
                            break;
                    }
                    break;
                case KTypeId.scalar:
                    gen.constScalar(0.0);
                    break;
                case KTypeId.ivecX:
                    for (int i = 0; i < k.length; i++)
                        gen.constInt(0);
                    gen.make_vecX(gen.ivecXtype(k.length), k.length, false);
                    gen.name("def_ivecX");
                    break;
                case KTypeId.vecX:                    
                    for (int i = 0; i < k.length; i++)
                        gen.constScalar(0.0);                    
                    gen.make_vecX(gen.vecXtype(k.length), k.length, false);
                    gen.name("def_vecX");
                    break;
                case KTypeId.cscalar:
                    gen.constComplex(Complex.Zero);
                    break;
                case KTypeId.cvecX:
                    // A complex vector is packed as interleaved real and imaginary scalars, so
                    // length 3 pushes 6 zeros and make_vecX receives a count of 6.
                    for (int i = 0; i < 2*k.length; i++)
                        gen.constScalar(0.0);                    
                    gen.make_vecX(gen.cvecXtype(k.length), 2 * k.length, false);
                    gen.name("def_cvecX");
                    break;
                case KTypeId.typed_object:                 
                    {
                        var to = k.typed_object_def;
                        if(k.is_pointerref())
                        {
                            // A pointer-form typed object defaults to a null pointer of its
                            // converted type.
                            gen.constNullPtr(ConvertType(k), false);
                        }
                        else
                        {                            
                            // The default struct is built from a per-field default value, in field
                            // order, under the struct type named "context_name_name".
                            var fieldTypes = to.fields.Values.Select(field => this.TypeConverter(field.type)).ToArray();
                            string structName = $"{to.context_name}_{to.name}";
                            var typeRef = gen.structType(structName, new TypeRef[0]);
                            foreach (var fieldType in fieldTypes)
                            {
                                EmitDefaultValue(fieldType);
                                // A small-vector field is turned into its struct field
                                // representation: its default is stored to a stack slot,
                                // reinterpreted through a Local-address-space pointer to that
                                // field type, and loaded.
                                if (fieldType.is_vecX())
                                {
                                    TypeRef vecXFieldType = ConvertStructFieldType(fieldType);
                                    gen.alloc();
                                    gen.bitCast(gen.pointerType(null, vecXFieldType, AddressSpace.Local));
                                    gen.load();
                                }
                            }
                            gen.make_struct(typeRef, fieldTypes.Length);
                            gen.name("def_to");
                        }

                    }
                    break;
                case KTypeId.vec:
                    // Dynamic vectors, matrices and cubes default to a null data pointer followed
                    // by one zero per dimension. That gives 2 fields for vec, 3 for mat, 4 for
                    // cube and `1+num_dims` for ncube.
                    gen.constNullPtr(ConvertType(k.get_elem_type()), true);
                    gen.constInt(0);
                    gen.make_struct(ConvertType(k), 2);
                    gen.name("def_vec");
                    break;
                case KTypeId.mat:
                    gen.constNullPtr(ConvertType(k.get_elem_type()), true);
                    gen.constInt(0);                    
                    gen.constInt(0);
                    gen.make_struct(ConvertType(k), 3);
                    gen.name("def_mat");
                    break;
                case KTypeId.cube:
                    gen.constNullPtr(ConvertType(k.get_elem_type()), true);
                    gen.constInt(0);
                    gen.constInt(0);
                    gen.constInt(0);
                    gen.make_struct(ConvertType(k), 4);
                    gen.name("def_cube");
                    break;
                case KTypeId.ncube:
                    gen.constNullPtr(ConvertType(k.get_elem_type()), true);
                    for (int i = 0; i < k.num_dims; i++)
                        gen.constInt(0);
                    gen.make_struct(ConvertType(k), 1+k.num_dims);
                    gen.name("def_ncube");
                    break;
                case KTypeId.lambda_expression:                    
                    {
                        // A lambda defaults to its registered two-field struct holding a null
                        // function pointer and a null void pointer. The struct type is looked up
                        // in `functionPointerTypes` by signature.
                        var funcTypeInfo = (FunctionTypeInfo)k.type_info;
                        TypeRef structType = this.functionPointerTypes[funcTypeInfo];
                        TypeRef funcPtrType = gen.structFieldType(structType, 0);
                        gen.constNullPtr(funcPtrType, false);
                        gen.constNullPtr(this.gen.pvoid_TYPE, false);
                        gen.make_struct(structType, 2);
                        gen.name("def_lambda");
                    }
                    break;
                default:
                    throw new KernelFunctionGeneratorException("Unimplemented case");
            }
        }

        #endregion        
    }
}
