/*
 * Lowers calls and function-pointer operations to LLVM IR, emits kernel entry wrappers, and
 * produces the back-end's output files. Calls go through a fixed argument layout: closure pointer
 * first, then inputs, then, when a result cannot come back as a single value, pointers to output
 * slots; EmitFunctionPointerDef, PushInputArguments, PushOutputArguments and ConvertRetValue all
 * keep this order. Function-pointer values are two-field structs {function pointer, closure
 * pointer}, with types cached in functionPointerTypes and values built by
 * EmitFunctionPointerConstr. The class shares gen, the functions table, localFunctions, valueRefs
 * and inArgs, and Close clears them. For the NVPTX targets, CallExternalCompiler feeds llc the
 * bitcode that GenerateOutputFile saves, so GenerateOutputFile runs first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Reflection;

using Quasar.Computations;
using Quasar.TypeSystem;

namespace Quasar.Compiler.Backends.LLVM
{
    public partial class LLVMKernelFunctionGen : IKernelFunctionGenerator, IDisposable
    {
        /// <summary>
        /// Builds the LLVM function type for a signature and stores the {function pointer, closure
        /// pointer} struct type in functionPointerTypes, keyed by the FunctionTypeInfo. For
        /// example, a signature with two inputs and two outputs becomes a void function taking
        /// (closure, in0, in1, out0*, out1*).
        /// </summary>
        public void EmitFunctionPointerDef(FunctionTypeInfo functionPtrDef, TypedObjectInfo functionClosureVars)
        {
            // Set when results go back through output pointer parameters instead of the LLVM
            // return value.
            var multiReturnArgs = false;
            global::LLVM.Generated.Core.TypeRef retType;
            // Zero outputs give void. One output is returned directly only when
            // SupportsSingleReturnValue allows it; otherwise, and for two or more outputs, the
            // return is void and out pointers are appended.
            switch (functionPtrDef.outArgTypes.Length)
            {
                case 0:
                    retType = gen.void_TYPE;
                    break;
                case 1:
                    if (SupportsSingleReturnValue(functionPtrDef))
                        retType = ConvertType(functionPtrDef.outArgTypes[0]);
                    else
                    {
                        multiReturnArgs = true;
                        retType = gen.void_TYPE;
                    }
                    break;
                default:
                    multiReturnArgs = true;
                    retType = gen.void_TYPE;
                    break;
            }

            // The closure pointer is always parameter 0, which is why callers start argCount at 1
            // before pushing the inputs.
            var argTypes = new List<LLVMArgumentDecl>();
            var fcvType = ConvertClosureType(functionClosureVars);
            // When no closure object is given the argument's type_info is QTypeInfo.Unspecified.
            argTypes.Add(new LLVMArgumentDecl(fcvType, new KRef(KTypeId.typed_object)
                                               {
                                                    type_info = functionClosureVars == null ? 
                                                        QTypeInfo.Unspecified : functionClosureVars.GetInstanceType()
                                               }, "pcl"));
            // Struct-typed inputs are declared ByvalStruct.
            foreach (var arg in functionPtrDef.inArgTypes)
            {
                var kernelarg = new LLVMArgumentDecl(ConvertType(arg), TypeConverter(arg), null,
                    IsStruct(TypeConverter(arg)) ? LLVMArgumentFlags.ByvalStruct : LLVMArgumentFlags.None);
                // On the CPU target every input also gets TrampolineVec, matching
                // PushInputArguments, which reinterprets vecX arguments through a trampoline type
                // there.
                if (gen.target == LLVMTarget.CPU)
                    kernelarg.flags |= LLVMArgumentFlags.TrampolineVec;
                argTypes.Add(kernelarg);
            }
            
            // Output pointers come after all inputs, the same order PushOutputArguments uses when
            // a call is emitted.
            if (multiReturnArgs)
            {
                // pass pointers to out variables
                foreach (var arg in functionPtrDef.outArgTypes)
                {
                    var kernelarg = new LLVMArgumentDecl(ConvertType(arg), TypeConverter(arg), null,
                        LLVMArgumentFlags.OutputParam);
                    // The declared type is wrapped in a pointer so the callee writes the result
                    // through it.
                    kernelarg.type = gen.pointerType(null,kernelarg.type);
                    argTypes.Add(kernelarg);
                }
            }

            var ftype = gen.functionType(null, retType, argTypes.ToArray());

            // Field 0 is read as the callee and field 1 as the closure argument in
            // EmitFunctionPointerCall; EmitFunctionPointerConstr fills them in that order.
            var fptrType = gen.structType(null, new []
                {
                    gen.pointerType(null, ftype), // function pointer
                    fcvType, // closure variables
                });

            // define type for function pointers with the given signature
            functionPointerTypes[functionPtrDef] = fptrType;
        }

        /// <summary>
        /// Tries the exact (name, arity) key first, so a fixed-arity entry wins over the wildcard
        /// entry stored under arity -1; for example, a three-argument call looks up (name, 3) and
        /// then (name, -1).
        /// </summary>
        private bool LookupFunction(string function_name, int num_args, out LLVMFunctionDescriptor fd)
        {
            var retVal = functions.TryGetValue(new QFunctionKey(function_name, num_args), out fd);
            // if exact lookup failed, retry with wildcards -- for built-in vector operators that can handle any number of arguments
            if (!retVal)
                retVal = functions.TryGetValue(new QFunctionKey(function_name, -1), out fd);
            return retVal;
        }

        /// <summary>
        /// Built-in functions are checked before user functions, each only when its flag is set;
        /// the user-function check is skipped while gen is null.
        /// </summary>
        bool IKernelFunctionGenerator.IsFunctionImplemented(string function_name, int num_args, FunctionImplementedFlags flags)
        {
            LLVMFunctionDescriptor fd;
            if ((flags & FunctionImplementedFlags.CheckBuiltinFunctions) > 0 && LookupFunction(function_name, num_args, out fd))
                return true;
            else if ((flags & FunctionImplementedFlags.CheckUserFunctions) > 0 && gen != null && gen.findFunction(function_name, false) != null)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Reports whether the LLVM value behind the KRef is a constant according to gen.isConst.
        /// </summary>
        bool IKernelFunctionGenerator.IsConstantValue(KRef value)
        {
            return gen.isConst(GetRef(value).value); 
        }

        /// <summary>
        /// Resolves a call in this order: the built-in table, FunctionResolver, then
        /// localFunctions. A built-in's generator emits the code itself. A user device function is
        /// called with the layout closure, inputs, output slots. If FunctionResolver is null or
        /// nothing is found, the method throws.
        /// </summary>
        public KRef[] EmitFunctionCall(string function_name, KRef[] args)
        {
            LLVMFunctionDescriptor fd;
            if (LookupFunction(function_name, args.Length, out fd))
                return fd.generator(args); // call library function
            else if (FunctionResolver != null)
            {
                var fdesc = FunctionResolver(function_name);
                // localFunctions is consulted only when the resolver returns null.
                if (fdesc == null)
                    localFunctions.TryGetValue(function_name, out fdesc);
                if (fdesc != null)
                {
                    var functionTypeInfo = ExpressionCompiler.FunctionTypeInfoFromDescriptor(fdesc, false);
                    // Arity must match exactly here; wildcard arity applies only to built-ins.
                    if (args.Length != functionTypeInfo.inArgTypes.Length)
                        throw new KernelFunctionGeneratorException("Invalid number of arguments for function `{0}`, expected: {1}!",
                                                                    function_name, functionTypeInfo.inArgTypes.Length);
                    // The callee must belong to the module being compiled, because it is looked up
                    // by symbol name in this generator's module.
                    if (fdesc.declaring_module != program.module_name)
                        throw new KernelFunctionGeneratorException(
                            "Cannot currently access device function `{0}` defined in '{1}.q' from '{2}.q'. " +
                            "The reason device functions that call each other must be defined within the same compilation unit.",
                            function_name, fdesc.declaring_module, program.module_name);

                    // tempClosure is a pending closure value used by the next call only. It is
                    // cleared after being pushed so it cannot leak into a later call. Without it a
                    // null closure pointer is passed, which is why callees that read closure
                    // variables are rejected.
                    if (tempClosure == null)
                    {
                        if (Utils_II.HasClosureVariables(fdesc))
                            throw new KernelFunctionGeneratorException("Function `{0}` has closure variables and cannot be called in this way!",
                                                        fdesc.name);
                        gen.constNullPtr(ConvertClosureType(fdesc.closureVars));
                    }
                    else
                    {
                        gen.push(tempClosure);
                        tempClosure = null;
                    }
                    // One slot for the closure plus one per input; PushOutputArguments adds the
                    // output slots.
                    var argCount = 1 + args.Length;

                    // The input list may be rewritten here, because casts replace entries of the
                    // caller's args array.
                    PushInputArguments(args, functionTypeInfo);

                    global::LLVM.Generated.Core.ValueRef[] multiRetTypes = null;
                    PushOutputArguments(functionTypeInfo, out multiRetTypes, ref argCount);
                    // The symbol name must match the name under which the callee was defined, or
                    // findFunction cannot locate it.
                    var symbolName = GenerateSymbolName(fdesc.contextName, fdesc.name, fdesc.functionType);
                    gen.call(gen.findFunction(symbolName), argCount);

                    KRef[] retVal;
                    // Only host-function calls produce result KRefs; every other function type
                    // yields an empty array.
                    if (functionTypeInfo.functionType == FunctionTypes.HostFunction)
                        retVal = ConvertRetValue(functionTypeInfo, multiRetTypes);
                    else
                        retVal = new KRef[] { };
                    return retVal;
                }
            }
            throw new KernelFunctionGeneratorException("LLVM back-end: function `{0}` has not been implemented.", function_name);
        }

        /// <summary>
        /// Turns a finished call into result KRefs: the call's value is popped first, then either
        /// wrapped directly when a single return value is supported, or each output is taken from
        /// the stack slot PushOutputArguments recorded in multiRetTypes, pushed and popped back
        /// through gen.
        /// </summary>
        private KRef[] ConvertRetValue(FunctionTypeInfo fi, global::LLVM.Generated.Core.ValueRef[] multiRetTypes)
        {
            var retVal = gen.Pop();
            // Sized to the output count so the loops below can fill it by index.
            var llvmRetVal = new KRef[fi.outArgTypes.Length];

            switch (fi.outArgTypes.Length)
            {
                // No outputs give an empty result.
                case 0:
                    llvmRetVal = new KRef[] { };
                    break;
                case 1:
                    var rvt = TypeConverter(fi.outArgTypes[0]);
                    // A single output that cannot be returned directly goes through the same slot
                    // loop as the multi-output case, with one iteration.
                    if (SupportsSingleReturnValue(fi))
                        llvmRetVal = new[] { MakeRef(rvt, retVal) };
                    else
                    {
                        for (int i = 0; i < fi.outArgTypes.Length; ++i)
                        {
                            gen.push(multiRetTypes[i]);
                            llvmRetVal[i] = MakeRef(TypeConverter(fi.outArgTypes[i]), gen.Pop());
                        }
                    }
                    break;
                // Each output keeps its declared type, converted through TypeConverter.
                default:
                    for (int i = 0; i < fi.outArgTypes.Length; ++i)
                    {
                        gen.push(multiRetTypes[i]);
                        llvmRetVal[i] = MakeRef(TypeConverter(fi.outArgTypes[i]), gen.Pop());
                    }
                break;
            }
            return llvmRetVal;
        }

        /// <summary>
        /// Adds one stack slot per output for host functions whose results cannot come back as a
        /// single value, and records each slot's handle via gen.tag() for ConvertRetValue. For
        /// example, with a closure and three inputs argCount is 4; two outputs raise it to 6.
        /// </summary>
        private void PushOutputArguments(FunctionTypeInfo fi, out global::LLVM.Generated.Core.ValueRef[] multiRetTypes, ref int argCount)
        {
            multiRetTypes = null;
            // multiRetTypes stays null in all other cases, and ConvertRetValue then only uses the
            // popped return value.
            if (fi.functionType == FunctionTypes.HostFunction && !SupportsSingleReturnValue(fi))
            {
                multiRetTypes = new global::LLVM.Generated.Core.ValueRef[fi.outArgTypes.Length];
                for (int i = 0; i < fi.outArgTypes.Length; ++i)
                {
                    var t = TypeConverter(fi.outArgTypes[i]);
                    gen.alloc(ConvertType(t));
                    multiRetTypes[i] = gen.tag();
                }
                argCount += fi.outArgTypes.Length;
            }
        }

        /// <summary>
        /// Pushes each input in the form the callee's parameter expects, after casting it to the
        /// parameter type when needed.
        /// </summary>
        private void PushInputArguments(KRef[] args, FunctionTypeInfo fi)
        {
            for (int i = 0; i < args.Length; ++i)
            {
                var arg = GetRef(args[i]);
                var argType = arg.data.type_info;
                var inArgTypeInfo = fi.inArgTypes[i];
                var inArgType = TypeConverter(inArgTypeInfo);

                // A cast is emitted when integer-ness differs, or when any precision bit differs.
                // For example, an integer argument passed to a non-integer parameter has differing
                // Integer flags and is cast.
                if (((inArgTypeInfo.flags & QTypeInfo.Flags.Integer) ^ (arg.data.is_integer() ? QTypeInfo.Flags.Integer : 0)) != 0 ||
                    (((arg.data.precision ^ inArgTypeInfo.flags) & QTypeInfo.Flags.PrecisionMask) != 0))
                {
                    // The cast KRef replaces the entry in args, so the caller's array sees the
                    // converted argument.
                    args[i] = KernelFunctionGenerator.EmitCast(this, args[i].ref_id, inArgType);
                    arg = GetRef(args[i]);
                }
                // When the generator passes structs by reference, a struct value is pushed and
                // then handed to gen.alloc() instead of being passed directly.
                if (IsStruct(inArgType) && gen.structPassedByRef)
                {
                    arg.pushTo(gen);
                    gen.alloc();
                }
                else if ((inArgTypeInfo.flags & QTypeInfo.Flags.PointerReference) > 0 && (argType.flags & QTypeInfo.Flags.PointerReference) == 0)
                    arg.pushRefTo(gen);
                else
                {
                    // On CPU, a vecX value is stored into a stack slot of its own vector type, and
                    // the slot is read back through a pointer to the trampoline type, so the
                    // callee receives the trampoline representation.
                    if (gen.target == LLVMTarget.CPU && arg.data.is_vecX())
                    {
                        global::LLVM.Generated.Core.TypeRef tramptype;
                        // if performing x86_64 code generation, cheat a little here
                        // -- on 32-bit vs. on 64-bit LLVM, vectors are passed differently --
                        // 1) on 32-bit, they are typed vectors in registers
                        // 2) on 64-bit, they are passed as ints
                        // to ensure that this function can be used by both targets, 
                        // on 64-bit we pass the vector as if it was passed by reference
                        if (arg.data.type == KTypeId.vec)
                        {
                            // vec, ivecX and the remaining cvecX case each use their matching
                            // vector and trampoline types of the same length.
                            gen.alloc(gen.vecXtype(arg.data.length));
                            tramptype = gen.vecX_trampolinetype(arg.data.length);
                        }
                        else if (arg.data.type == KTypeId.ivecX)
                        {
                            gen.alloc(gen.ivecXtype(arg.data.length));
                            tramptype = gen.ivecX_trampolinetype(arg.data.length);
                        }
                        else
                        {
                            gen.alloc(gen.cvecXtype(arg.data.length));
                            tramptype = gen.cvecX_trampolinetype(arg.data.length);
                        }
                        // The slot address is duplicated because store consumes one copy while the
                        // bitcast and load still need the other.
                        gen.dup();
                        arg.pushTo(gen);
                        gen.store();
                        gen.bitCast(gen.pointerType(null, tramptype));
                        gen.load();
                    }
                    else
                        arg.pushTo(gen);
                }
            }
        }

        /// <summary>
        /// Calls through a function-pointer struct. Field 0 is popped into a local so it is not
        /// counted as an argument, while field 1, the closure, stays on the stack as argument 0.
        /// Results always go through ConvertRetValue, unlike EmitFunctionCall, which does so only
        /// for host functions.
        /// </summary>
        public KRef[] EmitFunctionPointerCall(KRef func, KRef[] args)
        {
            var fptr = GetRef(func);
            // func.type_info must be a FunctionTypeInfo; EmitFunctionPointerConstr sets it that
            // way.
            var fType = (FunctionTypeInfo)func.type_info;

            fptr.pushTo(gen);
            gen.readStructField(0);
            
            var functionPointer = gen.Pop();
            fptr.pushTo(gen);
            gen.readStructField(1);
            var argCount = 1 + args.Length;

            PushInputArguments(args, fType);

            global::LLVM.Generated.Core.ValueRef[] multiRetTypes;
            PushOutputArguments(fType, out multiRetTypes, ref argCount);

            gen.call(functionPointer, argCount);

            return ConvertRetValue(fType, multiRetTypes);
        }

        /// <summary>
        /// Builds a function-pointer value: the named function bitcast to field 0's type, and a
        /// closure object holding the cast closure values, or a null pointer when there are no
        /// fields, as field 1.
        /// </summary>
        public KRef EmitFunctionPointerConstr(FunctionTypeInfo functionTypeInfo, TypedObjectInfo typedObjectInfo, 
                                                string context_name, string function_name, int nestedKernelDims,
                                                KRef[] closureVariables)
        {
            var isKernelFunctionSpawn = functionTypeInfo.functionType == FunctionTypes.KernelFunction;
            // Kernel functions are described with a signature rebuilt for nestedKernelDims, and
            // that signature is also the key in functionPointerTypes.
            if (isKernelFunctionSpawn)
                functionTypeInfo = BuildKernelFunctionTypeInfo(functionTypeInfo, nestedKernelDims);

            // ensure the corresponding function pointer type and the closure types are created
            if(!functionPointerTypes.ContainsKey(functionTypeInfo))
                EmitFunctionPointerDef(functionTypeInfo, typedObjectInfo);

            var closureType = ConvertType(new QTypeInfo(QValue.Types.QVT_UNTYPEDOBJECT)
            {
                flags = 0, 
                typedObjectDef = typedObjectInfo
            });

            // The closure values are paired with the closure type's fields by position, so their
            // counts must match.
            Contract(closureVariables.Length == typedObjectInfo.fields.Count,
                "LLVM back-end - function pointer: mismatch of the number of closure variables!");

            var fptrTypeRef = functionPointerTypes[functionTypeInfo];
            var funcPtrType = gen.structFieldType(fptrTypeRef, 0);
            var cvType = gen.structFieldType(fptrTypeRef, 1);

            // The name is context_function, plus "__main" for kernel functions on non-CPU targets;
            // for example, context m and function f on CUDA give m_f__main, the function the
            // wrappers from FunctionEpilogue call.
            var fname = string.Format("{0}_{1}{2}", context_name, function_name, 
                    target != LLVMTarget.CPU && isKernelFunctionSpawn ? "__main" : string.Empty);

            // -- function pointer
            gen.push(gen.findFunction(fname));
            // The bitcast makes the function fit the pointer type stored in field 0 of the cached
            // struct type.
            gen.bitCast(funcPtrType);

            // -- closure variables
            var fields = typedObjectInfo.fields.Values.ToArray();
            if (fields.Length > 0)
            {
                for (int i = 0; i < closureVariables.Length; ++i)
                {
                    var kernelArg = GetRef(closureVariables[i]);
                    // Each value is cast to the type of the field at the same position in fields.
                    kernelArg = GetRef(KernelFunctionGenerator.EmitCast(this, kernelArg.data.ref_id, TypeConverter(fields[i].type)));
                    kernelArg.pushTo(gen);
                }
                // make_struct_ptr builds the closure object from the pushed values. It is then
                // bitcast to the struct's generic closure field type so that function pointers
                // with one signature share one type whatever their closure layout.
                gen.make_struct_ptr(closureType, closureVariables.Length);
                gen.name("fptrctor_clos");
                gen.bitCast(cvType);
            }
            else
            {
                // An empty closure is represented by a null pointer instead of an empty object.
                gen.constNullPtr(cvType);
            }

            // Combines the function pointer and the closure pointer pushed above, in that order,
            // into the two-field value.
            gen.make_struct(fptrTypeRef, 2);
            gen.name("fptrctor");

            // Tagged lambda_expression with the signature, which EmitFunctionPointerCall later
            // casts back from type_info.
            var fptrKRef = new KRef(KTypeId.lambda_expression){
                    type_info = functionTypeInfo
            };
            return MakeRef(new Ref(fptrKRef, gen.Pop()));
        }

        /// <summary>
        /// A type reference exists only at compile time, so it carries no LLVM value.
        /// </summary>
        public KRef EmitType(QTypeInfo typeInfo)
        {
            return MakeRef(new Ref(new KRef(KTypeId.type_info) { type_info = typeInfo }, null));
        }

        /// <summary>
        /// Nothing is emitted; the value is returned unchanged.
        /// </summary>
        public KRef DeclareGlobalVariable(string variable_name, KRef value)
        {
            return value; // ignore
        }
        
        /// <summary>
        /// Records labels that are branch targets in referencedLabels.
        /// </summary>
        public void BranchLabelHint(IEnumerable<int> labels)
        {
            foreach(var l in labels)
                referencedLabels.Add(l);
        }

        /// <summary>
        /// Drops the program, settings and all per-program tables. gen itself is not reset here, so
        /// LLGenerator keeps returning it.
        /// </summary>
        public void Close()
        {
            program = null;
            compilerSettings = null;
            inArgs.Clear(); outArgs.Clear();
            valueRefs.Clear();
            functions.Clear();
            functionPointerTypes.Clear();
            localFunctions.Clear(); userTypes.Clear(); referencedLabels.Clear();
            function_descriptor = null;

            error_Type = null; error_Ptr = null;
            pmalloc_Type = null; pmalloc_Ptr = null;
        }

        public ILLCodeGenerator LLGenerator
        {
            get { return gen; }
        }

        /// <summary>
        /// Links the runtime bitcode into the module, optimizes it, and writes the bitcode or, for
        /// Generic_OpenCL, the OpenCL source. It does nothing when gen is null or the target is up
        /// to date.
        /// </summary>
        public void GenerateOutputFile(string inputFile)
        {
            var bitCodePath = program.GetFileName(CompiledProgram.FileTypes.LLVMBitCode);
            // Without an explicit input, the program's own source file is used for the freshness
            // check.
            inputFile = inputFile ?? program.GetFileName(CompiledProgram.FileTypes.SourceFile);
            
            if (gen == null)
                return;

            var targetFile = GetTargetBinary();
            // The target counts as up to date only if it is newer than both the source and this
            // compiler's assembly; for example, editing the source or rebuilding the compiler
            // after the target was written forces a rebuild, as does ForceRebuild.
            if (!compilerSettings.ForceRebuild &&
                    File.Exists(inputFile) && File.Exists(targetFile) && 
                    File.GetLastWriteTime(targetFile) > File.GetLastWriteTime(inputFile) &&
                    File.GetLastWriteTime(targetFile) > File.GetLastWriteTime(GetType().Assembly.Location))
                return; // target up-to-date
 
            // All targets except Generic_OpenCL link runtime bitcode, and the embedded build stamp
            // resource must be present for them.
            if (target != LLVMTarget.Generic_OpenCL && GetType().Assembly.
                GetManifestResourceStream("Quasar.src.Compiler.Backends.LLVM.runtime.BuildStamp.txt") == null)
            {
                throw new KernelFunctionGeneratorException(
                    "Could not find LLVM bitcode for the runtime -- did you compile it first?");
            }
                        
            switch (target)
            {
                case LLVMTarget.NVidia_CUDA:
                case LLVMTarget.NVidia_OpenCL: 
                    gen.link(GetType().Assembly, "Quasar.src.Compiler.Backends.LLVM.runtime.quasar_llvm_nvptx.bc");
                    // Each target links a base runtime and then the dynamic-memory or
                    // no-dynamic-memory variant, chosen by useDynamicMem.
                    gen.link(GetType().Assembly, useDynamicMem ? 
                        "Quasar.src.Compiler.Backends.LLVM.runtime.quasar_llvm_dynmem_nvptx.bc" : 
                        "Quasar.src.Compiler.Backends.LLVM.runtime.quasar_llvm_nodynmem_nvptx.bc");
                    break;
                case LLVMTarget.CPU:
                    gen.link(GetType().Assembly, "Quasar.src.Compiler.Backends.LLVM.runtime.quasar_llvm_x86_64.bc");
                    gen.link(GetType().Assembly, useDynamicMem ? 
                        "Quasar.src.Compiler.Backends.LLVM.runtime.quasar_llvm_dynmem_x86_64.bc" : 
                        "Quasar.src.Compiler.Backends.LLVM.runtime.quasar_llvm_nodynmem_x86_64.bc");
                    break;
                case LLVMTarget.Generic_OpenCL:
                    break; // no runtime library support in OpenCL vanilla mode
            }

            // Optimization runs after the runtime modules have been linked in.
            gen.optimize();

            if (target != LLVMTarget.Generic_OpenCL)
            {
                // This bitcode file is the input that CallExternalCompiler passes to llc for the
                // NVIDIA targets.
                gen.SaveBitcodeToFile(bitCodePath);
                if (compilerSettings.VerboseOutput)
                    gen.Dump();
            }
            else
            {
                // Generic_OpenCL writes its source straight to the target file;
                // CallExternalCompiler does nothing for this target.
                gen.SaveSourceCodeToFile(targetFile);
            }        
        }

        /// <summary>
        /// Turns the generated code into the final binary: llc for both NVIDIA targets, or, on CPU,
        /// an in-process object file linked by an external shell script. The process runs
        /// immediately on stdOut or is queued on taskQueue. The same freshness check as
        /// GenerateOutputFile lets it return early.
        /// </summary>
        public void CallExternalCompiler(BackEndTaskQueue taskQueue, string inputFile, params string[] linkModules)
        {
            var bitCodePath = program.GetFileName(CompiledProgram.FileTypes.LLVMBitCode);
            inputFile = inputFile ?? program.GetFileName(CompiledProgram.FileTypes.SourceFile);

            if (gen == null)
                return;

            var outputFile = GetTargetBinary();
            if (!compilerSettings.ForceRebuild &&
                    File.Exists(inputFile) && File.Exists(outputFile) && 
                    File.GetLastWriteTime(outputFile) > File.GetLastWriteTime(inputFile) &&
                    File.GetLastWriteTime(outputFile) > File.GetLastWriteTime(GetType().Assembly.Location))
                return; // target up-to-date

            if (target != LLVMTarget.Generic_OpenCL)
            {
                // The architecture goes to -mcpu and the PTX version to -mattr=+version.
                var cudaArch = compilerSettings.CUDATargetGPUArchitecture;
                var cudaPTXVer = compilerSettings.CUDATargetPTXVersion;

                ProcessStartInfo startInfo = null;
                switch (target)
                {
                    // Both NVIDIA targets run llc with identical arguments; only the output path
                    // from GetTargetBinary differs.
                    case LLVMTarget.NVidia_CUDA:
                        startInfo = new ProcessStartInfo();
                        startInfo.FileName = "llc.exe";
                        startInfo.Arguments =
                            string.Format("\"{0}\" -o \"{1}\" -march=nvptx -mcpu={2} -mattr=+{3}",
                                            bitCodePath, 
                                            outputFile, 
                                            cudaArch, cudaPTXVer);
                        break;
                    case LLVMTarget.NVidia_OpenCL:
                        startInfo = new ProcessStartInfo();
                        startInfo.FileName = "llc.exe";
                        startInfo.Arguments =
                            string.Format("\"{0}\" -o \"{1}\" -march=nvptx -mcpu={2} -mattr=+{3}",
                                            bitCodePath,
                                            outputFile,
                                            cudaArch, cudaPTXVer);
                        break;
                    case LLVMTarget.CPU:
                        // The object file sits next to the output with a .o extension and is
                        // produced by gen, not by llc.
                        var outputObj = Path.ChangeExtension(outputFile, ".o");
                        gen.GenerateAssembly(outputObj);

                        startInfo = new ProcessStartInfo();
                        // The linker script path comes from Utils_II.GetShellScript with the
                        // LINK_PATH setting.
                        startInfo.FileName = Utils_II.GetShellScript("LINK_PATH", true);
                        // -m32 or -m64 follows the pointer size of the running process.
                        var platformSwitch = IntPtr.Size == 4 ? "-m32" : "-m64";
                        // On Windows the file names are wrapped in double quotes; on other
                        // platforms in backticks.
                        if (RuntimeSystem.Platform == RuntimeSystem.Platforms.Windows) 
                            startInfo.Arguments = string.Format("\"{0}\" \"{1}\" {2}", outputObj, outputFile, platformSwitch);
                        else
                            startInfo.Arguments = string.Format("`{0}` `{1}` {2}", outputObj, outputFile, platformSwitch);
                        break;
                    default:
                        throw new KernelFunctionGeneratorException("Target unimplemented");
                }

                if (startInfo != null)
                {
                    // Runs the process and waits for it to exit. A nonzero exit code throws. On
                    // success the output size is written while holding the writer's lock so the
                    // line cannot interleave with other writes that lock the same writer.
                    Action<TextWriter> performTask = (outputWriter) =>
                        {
                            var invocation = Utils_II.InvokeProcess(startInfo, outputWriter, waitForExit: true);
                            if (invocation.ExitCode != 0)
                                throw new KernelFunctionGeneratorException("LLVM compiler finished with errors (exitcode = {0})!", invocation.ExitCode);
                            lock (outputWriter)
                            {
                                outputWriter.WriteLine("Output file successfully created: {0} bytes.",
                                    new FileInfo(outputFile).Length);
                            }
                        };
                    
                    // Without a queue the task runs at once and writes to stdOut; otherwise it is
                    // deferred to the queue.
                    if (taskQueue == null)
                        performTask(stdOut);
                    else
                        taskQueue.EnqueueTask(performTask);
                }
            }
        }

        /// <summary>
        /// Picks the output file type by target, qualified by the configured scalar type; both
        /// OpenCL targets produce an OpenCL source file name.
        /// </summary>
        public string GetTargetBinary()
        {
            string targetPath;
            var scalarType = compilerSettings.typeEnvironment.ScalarType;
            switch (target)
            {
                case LLVMTarget.NVidia_CUDA:
                    targetPath = program.GetFileName(CompiledProgram.FileTypes.CudaPTXFile, scalarType);
                    break;
                case LLVMTarget.NVidia_OpenCL:
                    targetPath = program.GetFileName(CompiledProgram.FileTypes.OpenCLSourceFile, scalarType);
                    break;
                case LLVMTarget.CPU:
                    targetPath = program.GetFileName(CompiledProgram.FileTypes.DynamicLinkLibrary, scalarType);
                    break;
                case LLVMTarget.Generic_OpenCL:
                    targetPath = program.GetFileName(CompiledProgram.FileTypes.OpenCLSourceFile, scalarType);
                    break;
                default:
                    throw new NotSupportedException("The specified LLVM back-end is not supported.");
            }            
            return targetPath;
        }

        /// <summary>
        /// Generates the kernel entry points for GPU and OpenCL targets: a plain wrapper and a
        /// "__prime" wrapper, each forwarding the closure and all in-arguments to the vector-level
        /// symbol_name__main function. Special arguments such as pos and blkpos become kernel
        /// builtins instead of parameters.
        /// </summary>
        public void FunctionEpilogue(FunctionEpilogueArgs args)
        {
            // localFunctions is cleared for every function, before either early return.
            localFunctions.Clear();

            if (target == LLVMTarget.CPU)
                return; // CPU target does not need an epilogue

            if (args.functionType != FunctionTypes.KernelFunction)
                return;

            var wrapperPostfix  = new[] { "", "__prime" };
            // On the OpenCL targets the prime size argument is passed as a trampoline vector; on
            // CUDA it is a by-value struct.
            bool vectorLevelPInvoke = target == LLVMTarget.NVidia_OpenCL || target == LLVMTarget.Generic_OpenCL;

            // Pass 0 emits the plain wrapper and pass 1 the primed wrapper, which takes a size
            // argument and guards the body with a bounds check.
            for (int _i_=0; _i_ < 2; ++_i_ ) // _i_=1 is for primed functions
            {
                var emitArgs = new List<ArgumentDecl>();
                var _kernelFlags = kernelFlags;

                // The primed wrapper puts the primesz argument first and sets has_pos because its
                // guard reads pos.
                if (_i_ == 1) // generating prime function?
                {
                    var primeSizeSpec = new KRef(KTypeId.ivecX, 4);
                    emitArgs.Add(new ArgumentDecl(
                                    new LLVMArgumentDecl(ConvertType(primeSizeSpec), primeSizeSpec, "primesz",
                                        vectorLevelPInvoke ? LLVMArgumentFlags.TrampolineVec : LLVMArgumentFlags.ByvalStruct),
                                    primeSizeSpec));
                    _kernelFlags |= LLVMKernelFlags.has_pos;
                }

                // Shared-memory use is decided per function from the descriptor flags.
                if ((args.functionDescriptor.flags & Quasar.Computations.FunctionFlags.UseSharedMemory) > 0)
                    _kernelFlags |= LLVMKernelFlags.use_shared_mem;

                var closureDecl = closureArg;
                if (target == LLVMTarget.NVidia_OpenCL)
                    closureDecl.flags |= LLVMArgumentFlags.GlobalPtr;
                // The closure argument precedes all regular arguments: index 0 in the plain
                // wrapper, index 1 in the primed one.
                emitArgs.Add(new ArgumentDecl(closureDecl, closureDecl.typeRef));
                foreach (var a in inArgs)
                {
                    // Special arguments are left out of the parameter list; the switch below binds
                    // them to kernel builtins.
                    if (!KernelFunctionDefs.IsSpecialArg(new Quasar.Computations.ArgumentDecl(a.llvm.name, a.type.GetTypeInfo())))
                    {
                        var arg = a;
                        ((InArgValueRef)valueRefs[arg.type.ref_id]).index = emitArgs.Count;
                        // On OpenCL targets, pointers are marked as global memory, and structs are
                        // expanded into separate parameters unless they are unchecked vecX types.
                        if (target == LLVMTarget.NVidia_OpenCL || target == LLVMTarget.Generic_OpenCL)
                        {
                            if (arg.llvm.typeRef.is_pointerref())
                                arg.llvm.flags |= LLVMArgumentFlags.GlobalPtr; // -- make pointers point to CUDA's global memory
                            else if (IsStruct(arg.llvm.typeRef))
                            {
                                // make non-vectorized structs kernel pure types, only vectorX types need trampolines
                                if (!arg.llvm.typeRef.is_vecX() || (arg.llvm.typeRef.modifiers & AccessModifiers.@checked) > 0)
                                    arg.llvm.flags |= LLVMArgumentFlags.ExpandedStruct;
                            }
                        }
                        else if (target == LLVMTarget.NVidia_CUDA)
                        {
                            // On CUDA, vecX parameters are passed by value through a trampoline
                            // type.
                            if (arg.llvm.typeRef.is_vecX())
                            {
                                arg.llvm.flags |= LLVMArgumentFlags.ByvalStruct;
                                arg.llvm.flags |= LLVMArgumentFlags.TrampolineVec;
                            }
                        }
                        // Its position in emitArgs was stored in the InArgValueRef above; for
                        // example, in the primed wrapper the first regular argument gets index 2.
                        emitArgs.Add(arg);
                    }
                }

                // Each wrapper's name is the function's symbol name plus the pass's postfix.
                gen.beginKernel(args.functionDescriptor.symbol_name + wrapperPostfix[_i_], _kernelFlags, kernelDims,
                                        emitArgs.ConvertAll(t => t.llvm).ToArray());
                // The special arguments' value refs are replaced by the kernel's builtin values,
                // so the call below passes those builtins in their place.
                foreach(var a in inArgs)
                {
                    var key = a.type.ref_id;
                    switch(a.llvm.name)
                    {
                        case "pos":
                            valueRefs[key] = new Ref(a.type, gen.kernel.pos);
                            break;
                        case "blkpos":
                            valueRefs[key] = new Ref(a.type, gen.kernel.blkpos);
                            break;
                        case "blkidx":
                            valueRefs[key] = new Ref(a.type, gen.kernel.blkidx);
                            break;
                        case "blkdim":
                            valueRefs[key] = new Ref(a.type, gen.kernel.blkdim);
                            break;
                        case "blkcnt":
                            valueRefs[key] = new Ref(a.type, gen.kernel.blkcnt);
                            break;
                        case "warpsize":
                            valueRefs[key] = new Ref(a.type, gen.kernel.warpsize);
                            break;
                    }
                }

                // Reads the closure parameter, index 0 or 1 depending on the pass, as the first
                // call argument.
                gen.readArg(_i_);

                // Pushes every in-argument, special ones included, so the call takes inArgs.Count
                // plus the closure.
                foreach (var a in inArgs)
                {
                    var @val = valueRefs[a.type.ref_id];
                    var inarg = @val as InArgValueRef;
                    if (inarg != null)
                        inarg.Initialize(gen);
                    if (IsStruct(a.llvm.typeRef) && gen.structPassedByRef)
                    {
                        @val.pushTo(gen);
                        gen.alloc();
                    }
                    else if (inarg != null && inarg.isByrefVecXArg)
                        @val.pushRefTo(gen);
                    else
                        @val.pushTo(gen);
                }

                string blockName = null;

                if (_i_ == 1)
                {
                    var position = gen.kernel.pos;
                    Contract(position != null,
                        "Internal code generator error - position variable has not been initialized.");

                    // The thread runs the body only while pos < size. In the 1D case the scalar
                    // pos is compared with the product of the three extents, for example pos 5
                    // against size (1,8,1) gives true.
                    if (kernelDims == 1) // 1D size
                    {
                        // Pushes pos and the product of the size's three components, then compares
                        // pos < product as signed integers.
                        gen.push(position);
                        gen.readArg(0); gen.readVecX(0);
                        gen.readArg(0); gen.readVecX(1); gen.mulInt();
                        gen.readArg(0); gen.readVecX(2); gen.mulInt();
                        gen.compareInt(global::LLVM.Generated.Core.IntPredicate.IntSLT);
                    }
                    else // element-wise size comparison
                    {
                        // Each term is size[j] > pos[j], and the terms are ANDed together; so for
                        // 2D, size (4,4) and pos (2,5) give true && false = false.
                        for (int j = 0; j < kernelDims; ++j)
                        {
                            gen.readArg(0); gen.readVecX(j);
                            gen.push(position); gen.readVecX(j);
                            gen.compareInt(global::LLVM.Generated.Core.IntPredicate.IntSGT);
                            if (j > 0)
                                gen.opInt(OperatorTypes.OP_LOG_AND);
                        }
                    }
                    // The guard is either a structured If block or a conditional branch over the
                    // call to a newly named block.
                    if (SupportsHighlevelControlFlow())
                        gen.beginControlStructureBlock(ControlStructures.If, gen.Pop());
                    else
                    {
                        blockName = gen.blockName();
                        gen.branchIfFalse(blockName);
                    }
                }
                
                var vecLevelFunction = gen.findFunction(args.functionDescriptor.symbol_name + "__main");
                // On the OpenCL targets a shared-memory argument is appended, so the call takes
                // one more argument; Generic_OpenCL types it as bytes.
                if ((_kernelFlags & LLVMKernelFlags.use_shared_mem) > 0 && 
                    (target == LLVMTarget.NVidia_OpenCL || target == LLVMTarget.Generic_OpenCL))
                {
                    gen.shared(target == LLVMTarget.Generic_OpenCL ? gen.byte_TYPE : gen.void_TYPE);
                    gen.call(vecLevelFunction, inArgs.Count + 2);
                }
                else
                    gen.call(vecLevelFunction, inArgs.Count + 1);

                // Closes the bounds guard. In the branch form, the true path jumps to the named
                // block, which then begins, so both paths join before the return.
                if (_i_ == 1)
                {
                    if (SupportsHighlevelControlFlow())
                        gen.endControlStructureBlock(ControlStructures.If, null);
                    else
                    {
                        gen.branch(blockName);
                        gen.beginBlock(blockName, true, true);
                    }
                }

                gen.ret();
                gen.endKernel();
            }
        }

        /// <summary>
        /// Kernel launches are not supported by this back-end.
        /// </summary>
        public KRef[] EmitKernelFunctionCall(KRef dims, KRef kernelFunction, KernelCallModes loopType, KRef[] args)
        {
            throw new NotSupportedException();
        }
       
        /// <summary>
        /// The runtime load balancer is not supported by this back-end.
        /// </summary>
        public KRef EmitRuntimeLoadBalancerCall(KRef blockDim, KRef gridDim, int kernelComplexity)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The loop bounds and step are passed to gen as raw LLVM values.
        /// </summary>
        public void BeginForLoop(KRef iterator, KRef lbound, KRef ubound, KRef step, bool assumePositiveStepValue)
        {
            gen.beginForLoop(GetRef(iterator).value, GetRef(lbound).value, GetRef(ubound).value, 
                                GetRef(step).value, assumePositiveStepValue);
        }

        public void EndForLoop()
        {
            gen.endForLoop();
        }

        /// <summary>
        /// args must contain at least one element. A default KRef in args[0] means there is no
        /// condition, and null is passed to gen.
        /// </summary>
        public void BeginControlStructureBlock(ControlStructures type, KRef[] args)
        {
            var condition = args[0];
            gen.beginControlStructureBlock(type, !condition.Equals(default(KRef)) ? GetRef(condition).value : null);
        }

        /// <summary>
        /// A default KRef likewise means there is no condition.
        /// </summary>
        public void EndControlStructureBlock(ControlStructures type, KRef condition)
        {
            gen.endControlStructureBlock(type, !condition.Equals(default(KRef)) ? GetRef(condition).value : null);
        }

        /// <summary>
        /// Increments the reference count of an object. A typed object pointer is used as is; for
        /// the listed value types, struct field 0 holds the reference-counted pointer. Other type
        /// ids emit nothing.
        /// </summary>
        public void EmitAddref(KRef obj)
        {
            var objRef = GetRef(obj);
            switch (obj.type)
            {
                case KTypeId.typed_object:
                    {
                        objRef.pushTo(gen);
                        gen.bitCast(gen.pvoid_TYPE);
                        gen.func.memAddref();
                    } break;
                case KTypeId.iscalar:
                case KTypeId.mat:
                case KTypeId.scalar:
                case KTypeId.cscalar:
                case KTypeId.cvec:
                case KTypeId.cmat:
                case KTypeId.cube:
                    {
                        objRef.pushTo(gen);
                        gen.readStructField(0);
                        gen.bitCast(gen.pvoid_TYPE);
                        gen.func.memAddref();
                    } break;
            }
        }

        /// <summary>
        /// Mirrors EmitAddref and releases the same pointer for the same type ids.
        /// </summary>
        public void EmitRelease(KRef obj)
        {
            var objRef = GetRef(obj);
            switch (obj.type)
            {
                case KTypeId.typed_object:
                    {
                        objRef.pushTo(gen);
                        gen.bitCast(gen.pvoid_TYPE);
                        gen.func.memReleaseRef();
                    } break;
                case KTypeId.iscalar:
                case KTypeId.mat:
                case KTypeId.scalar:
                case KTypeId.cscalar:
                case KTypeId.cvec:
                case KTypeId.cmat:
                case KTypeId.cube:
                    {
                        objRef.pushTo(gen);
                        gen.readStructField(0);
                        gen.bitCast(gen.pvoid_TYPE);
                        gen.func.memReleaseRef();
                    } break;
            }
        }
        /// <summary>
        /// Only EnableOutOfBoundsChecks is recognized, and its value must be a boxed bool; any
        /// other property is left unchanged and false is returned.
        /// </summary>
        bool IKernelFunctionGenerator.SetProperty(KernelFunctionGenProperties property, object value)
        {
            var retVal = false;
            switch (property)
            {
                case KernelFunctionGenProperties.EnableOutOfBoundsChecks:
                    performOutOfBoundsChecks = (bool) value;
                    retVal = true;
                    break;
            }
            return retVal;
        }
    }
}
