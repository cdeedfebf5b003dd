using LLVM.Generated;
using Quasar.Computations;
using Quasar.Computations.Math;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;

using LLVMcc = LLVM.Core;
using static LLVM.Generated.Core;

namespace Quasar.Compiler.Backends.LLVM
{
    /// <summary>
    /// A binding for the LLVM library.
    /// </summary>
    public class LLVMCodeGenerator : ILLCodeGenerator, IDisposable
    {

        private readonly ModuleRef module;
        private readonly BuilderRef builder;
        private BasicBlockRef function_preamble;
        private BasicBlockRef function_entry;
        private BasicBlockRef current_block;
        private readonly ContextRef context_ref;
        private string current_block_name;
        private ValueRef function_ref;
        private string function_name;
        private readonly Stack<ValueRef> stack = new Stack<ValueRef>();
        private readonly Dictionary<string, BasicBlockRef> blocks = new Dictionary<string, BasicBlockRef>();
        private Dictionary<string, TypeRef> typeCache = new Dictionary<string, TypeRef>();
        private Dictionary<string, ValueRef> functionTable = new Dictionary<string, ValueRef>();

        private readonly LLVMIntrinsicFunctionGen intrinsFunc;
        private global::LLVM.Generated.Target.TargetDataRef targetdata;
        private global::LLVM.Generated.TargetMachine.TargetMachineRef targetmachine;
        private ValueRef[] functionParams;

        public readonly AddressSpace ADDRESS_SPACE_UNIFIED;
        public readonly AddressSpace ADDRESS_SPACE_GLOBAL;

        private readonly string oldLocale;
        private bool orderedFPComparison = false;
        private int counter;

        /// <summary>
        /// PTX special functions.
        /// </summary>
        internal PTX_SpecialFunctions PTX;

        /// <summary>
        /// OpenCL 1.1 special functions.
        /// </summary>
        internal CL_SpecialFunctions CL;

        /// <summary>
        /// OpenCL middleware (x86) special functions.
        /// </summary>
        internal CPU_SpecialFunctions CPU;

        /// <summary>
        /// PTX special functions.
        /// </summary>
        public class PTX_SpecialFunctions
        {
            /// <summary>
            /// Special register: `tid`.
            /// </summary>
            public ValueRef[] threadIdx;

            /// <summary>
            /// Special register: `ntid`.
            /// </summary>
            public ValueRef[] blockDim;

            /// <summary>
            /// Special register: `ctaid`.
            /// </summary>
            public ValueRef[] blockIdx;

            /// <summary>
            /// Special register: `nctaid`.
            /// </summary>
            public ValueRef[] blockCnt;

            /// <summary>
            /// Dynamically allocated shared memory (size must be declared an launch).
            /// </summary>
            public ValueRef sharedMem;

            /// <summary>
            /// Assigned dynamically allocated shared memory (size).
            /// </summary>
            public ValueRef sharedMemDwords;
        }

        /// <summary>
        /// OpenCL 1.1 special functions.
        /// </summary>
        public class CL_SpecialFunctions
        {
            /// <summary>
            /// Number of dimensions of an execution space.
            /// </summary>
            public ValueRef get_work_dim;

            /// <summary>
            /// Gets the global position (i.e. position in the execution space).
            /// </summary>
            public ValueRef get_global_id;

            /// <summary>
            /// Gets the size of the global execution space (i.e. the sum total of all blocks).
            /// </summary>
            public ValueRef get_global_size;

            /// <summary>
            /// Gets thread id within block.
            /// </summary>
            public ValueRef get_local_id;

            /// <summary>
            /// Gets the size of the block.
            /// </summary>
            public ValueRef get_local_size;

            /// <summary>
            /// Gets block id.
            /// </summary>
            public ValueRef get_group_id;

            /// <summary>
            /// Gets the number of blocks.
            /// </summary>
            public ValueRef get_num_groups;

            /// <summary>
            /// Intel Standard Library x86 kernel argument.
            /// </summary>
            public TypeRef intel_args;
        }

        /// <summary>
        /// OpenCL x86 middleware special functions.
        /// </summary>
        public class CPU_SpecialFunctions
        {
            /// <summary>
            /// Dynamically allocated shared memory (size must be declared an launch).
            /// </summary>
            public ValueRef sharedMem;

            /// <summary>
            /// Assigned dynamically allocated shared memory (size).
            /// </summary>
            public ValueRef sharedMemDwords;
        }

        /// <summary>
        /// Target triple and data layout.
        /// </summary>
        private struct LLVMTargetParameters
        {
            public string triple;
            public string datalayout;
        }

        /// <summary>
        /// Initialise a LLVM code generation instance.
        /// </summary>
        /// <param name="moduleName"></param>
        /// <param name="singleScalar"></param>
        public LLVMCodeGenerator(string moduleName, LLVMTarget target, string targetPlatform, bool singleScalar = true, int pointerSize = 4)
        {
            if (RuntimeSystem.Platform == RuntimeSystem.Platforms.Unix)
            {
                // LC_ALL is forced to "C" so that native number formatting and parsing do not
                // depend on the user's locale. The previous value is kept in oldLocale and
                // restored in the finalizer.
                oldLocale = Locale.SetNativeLocale(Locale.Category.ALL, "C");
            }

            // The error handlers installed here are removed again in the finalizer.
            global::LLVM.Support.installErrorHandlers();
            global::LLVM.Support.parseEnvironmentOptions("Quasar", "LLVM_ARGS", null);

            this.target = target;
            this.targetPlatform = targetPlatform;

            kernel = new KernelVariables();


            // Initialise LLVM module and types.
            module = LLVMcc.moduleCreateWithName(moduleName);
            // pointer_SIZE must be 4 or 8; PTX_Init and CPU_Init throw for any other size.
            pointer_SIZE = (uint)pointerSize;

            float32_TYPE = LLVMcc.floatType();
            float64_TYPE = LLVMcc.doubleType();
            pfloat32_TYPE = LLVMcc.pointerType(float32_TYPE, 0);
            pfloat64_TYPE = LLVMcc.pointerType(float64_TYPE, 0);
            // singleScalar selects the width of scalar_TYPE, and with it the complex lane type and
            // scalar_intequiv_TYPE: f32/i32 (4 bytes) or f64/i64 (8 bytes).
            if (singleScalar)
            {
                scalar_TYPE = float32_TYPE;
                scalar_SIZE = 4;
                scalar_intequiv_TYPE = LLVMcc.int32Type();
                pscalar_TYPE = pfloat32_TYPE;
            }
            else
            {
                scalar_TYPE = float64_TYPE; scalar_SIZE = 8;
                scalar_intequiv_TYPE = LLVMcc.int64Type();
                pscalar_TYPE = pfloat64_TYPE;
            }
            sbyte_TYPE = byte_TYPE = LLVMcc.int8Type();
            short_TYPE = word_TYPE = LLVMcc.int16Type();
            uint_TYPE = int_TYPE = LLVMcc.int32Type();
            ulong_TYPE = long_TYPE = LLVMcc.int64Type();
            void_TYPE = LLVMcc.voidType();
            bool_TYPE = LLVMcc.int1Type();

            pint_TYPE = LLVMcc.pointerType(int_TYPE, 0);
            plong_TYPE = LLVMcc.pointerType(long_TYPE, 0);

            // A complex is a 2-lane vector of scalars, with lane 0 the real part and lane 1 the
            // imaginary part.
            complex_TYPE = LLVMcc.vectorType(scalar_TYPE, 2);
            pcomplex_TYPE = LLVMcc.pointerType(complex_TYPE, 0);

            pvoid_TYPE = pointerType("void*", byte_TYPE);
            ppvoid_TYPE = pointerType("void**", pvoid_TYPE);

            // Create builder.
            context_ref = LLVMcc.getGlobalContext();
            builder = LLVMcc.createBuilderInContext(context_ref);

            LLVMTargetParameters target_init;

            // The target init must run after the scalar and pointer types are set, because
            // PTX_Init and CPU_Init build declarations from int_TYPE and pvoid_TYPE. Only the
            // NVIDIA targets pass structs by pointer and set ADDRESS_SPACE_GLOBAL.
            switch (target)
            {
                case LLVMTarget.NVidia_CUDA: target_init = PTX_Init(); intrinsFunc = new NVVMIntrinsicFunctionGen(); structPassedByRef = true; ADDRESS_SPACE_GLOBAL = AddressSpace.CUDA_Global; break;
                case LLVMTarget.NVidia_OpenCL: target_init = PTX_Init(); intrinsFunc = new NVVMIntrinsicFunctionGen(); structPassedByRef = true; ADDRESS_SPACE_GLOBAL = AddressSpace.CUDA_Global; break;
                case LLVMTarget.Generic_OpenCL: target_init = OpenCL_Init(); intrinsFunc = new LLVMIntrinsicFunctionGen(); structPassedByRef = false; break;
                default: target_init = CPU_Init(); intrinsFunc = new LLVMIntrinsicFunctionGen(); structPassedByRef = false; break;
            }

            var llvmTarget = global::LLVM.TargetMachine.getTargetFromTriple(target_init.triple);
            targetmachine = global::LLVM.Generated.TargetMachine.createTargetMachine(llvmTarget, target_init.triple, string.Empty, string.Empty,
                global::LLVM.Generated.TargetMachine.CodeGenOptLevel.Default,
                global::LLVM.Generated.TargetMachine.RelocMode.PIC,
                global::LLVM.Generated.TargetMachine.CodeModel.Default
                );
            targetdata = global::LLVM.Generated.TargetMachine.getTargetMachineData(targetmachine);

            // When the init supplies no layout (the CPU path), the layout string is taken from the
            // target machine built from the same triple.
            if (string.IsNullOrEmpty(target_init.datalayout))
            {
                var data = global::LLVM.Generated.TargetMachine.getTargetMachineData(targetmachine);
                target_init.datalayout = global::LLVM.Generated.Target.copyStringRepOfTargetData(data);
            }

            LLVMcc.setTarget(module, target_init.triple);
            LLVMcc.setDataLayout(module, target_init.datalayout);
            
            // Setup intrinsics generator
            intrinsFunc.gen = this;
            intrinsFunc.module = module;
            intrinsFunc.singleScalar = singleScalar;
            intrinsFunc.defineExports();
        }

        #region Types

        public TypeRef scalar_TYPE { get; private set; }
        public TypeRef byte_TYPE { get; private set; } // i8
        public TypeRef sbyte_TYPE { get; private set; } // i8
        public TypeRef word_TYPE { get; private set; } // i16
        public TypeRef short_TYPE { get; private set; } // i16
        public TypeRef int_TYPE { get; private set; } // i32
        public TypeRef uint_TYPE { get; private set; } // i32
        public TypeRef long_TYPE { get; private set; } // i64
        public TypeRef ulong_TYPE { get; private set; } // i64
        public TypeRef void_TYPE { get; private set; }
        public TypeRef bool_TYPE { get; private set; } // i1, for comparisons

        public TypeRef complex_TYPE { get; private set; }

        public TypeRef float32_TYPE { get; private set; }
        public TypeRef float64_TYPE { get; private set; }
        public TypeRef pfloat32_TYPE { get; private set; }
        public TypeRef pfloat64_TYPE { get; private set; }
        public TypeRef pscalar_TYPE { get; private set; }
        public TypeRef pint_TYPE { get; private set; }
        public TypeRef plong_TYPE { get; private set; }
        public TypeRef pcomplex_TYPE { get; private set; }

        public TypeRef pvoid_TYPE { get; private set; }
        public TypeRef ppvoid_TYPE { get; private set; }

        public TypeRef scalar_intequiv_TYPE { get; private set; } // Type of the scalar's equivalent length integers.

        public uint scalar_SIZE { get; private set; } // in bytes
        public uint pointer_SIZE { get; private set; } // in bytes

        /// <summary>
        /// Get LLVM target architecture.
        /// </summary>
        public LLVMTarget target { get; set; }

        /// <summary>
        /// Target platform: x86, x86_64, xenon, ...; for OpenCL generic backend. Ignored by other backends.
        /// </summary>
        public string targetPlatform { get; set; }

        /// <summary>
        /// Defines sub target within main target.
        /// </summary>
        public GenericCSubTargets subTarget { get; set; }

        #endregion

        #region Kernel-specific members

        /// <summary>
        /// Gets or sets kernel variables.
        /// </summary>
        public KernelVariables kernel { get; set; }

        /// <summary>
        /// Structure passed by a pointer.
        /// </summary>
        public bool structPassedByRef { get; set; }
        #endregion

        /// <summary>
        /// The locale is restored only if it was changed in the constructor. Because this runs in
        /// the finalizer, the timing is decided by the garbage collector, not by Dispose.
        /// </summary>
        ~LLVMCodeGenerator()
        {
            if (RuntimeSystem.Platform == RuntimeSystem.Platforms.Unix && oldLocale != null)
            {
                Locale.SetNativeLocale(Locale.Category.ALL, oldLocale);
            }

            global::LLVM.Support.removeErrorHandlers();
        }

        /// <summary>
        /// Gets LLVM intrinsics function generator.
        /// </summary>
        public LLVMIntrinsicFunctionGen func { get { return intrinsFunc; } }

        /// <summary>
        /// Dump the current code to the console.
        /// </summary>
        public void Dump()
        {
            LLVMcc.dumpModule(module);
        }

        /// <summary>
        /// Save LLVM bitcode file.
        /// </summary>
        /// <param name="fileName"></param>
        public void SaveBitcodeToFile(string fileName)
        {
            global::LLVM.Generated.BitWriter.writeBitcodeToFile(module, fileName);
        }

        /// <summary>
        /// Save low-level source code to file.
        /// </summary>
        /// <param name="outputFile"></param>
        public void SaveSourceCodeToFile(string outputFile)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Translates IL code into assembly and links it with the kernel object.
        /// </summary>
        /// <param name="outputFile"></param>
        public void GenerateAssembly(string outputFile)
        {
            global::LLVM.TargetMachine.targetMachineEmitToFile(targetmachine, module, outputFile, global::LLVM.TargetMachine.CodeGenFileType.ObjectFile);
        }

        #region Types and declarations

        /// <summary>
        /// Construct an LLVM vector type.
        /// </summary>
        /// <param name="elemType"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public TypeRef vecXtype(string name, TypeRef elemType, int count)
        {
            TypeRef ret1;
            // Types are cached by name, so the first call wins. A later call with the same name
            // but a different element type or count gets the cached type.
            if (typeCache.TryGetValue(name, out ret1))
                return ret1;
            // For a complex element the vector holds interleaved re/im scalars. For example cvec3
            // has 6 scalar lanes.
            if (elemType == complex_TYPE)
                ret1 = LLVMcc.vectorType(scalar_TYPE, (uint)count * 2);
            else
                ret1 = LLVMcc.vectorType(elemType, (uint)count);
            typeCache[name] = ret1;
            return ret1;
        }
        public TypeRef ivecXtype(int length) { return vecXtype(string.Format("ivec{0}", length), int_TYPE, length); }
        public TypeRef vecXtype(int length) { return vecXtype(string.Format("vec{0}", length), scalar_TYPE, length);  }
        public TypeRef cvecXtype(int length) { return vecXtype(string.Format("cvec{0}", length), complex_TYPE, length); }

        /// <summary>
        /// Specifies a `trampoline` type for an integer kernel vector arguments.
        /// </summary>
        /// <param name="length"></param>
        /// <returns></returns>
        public TypeRef ivecX_trampolinetype(int length) { return structType(string.Format("ivecX{0}tp", length), Enumerable.Repeat(int_TYPE, length).ToArray()); }

        /// <summary>
        /// Specifies a `trampoline` type for a floating point vector kernel arguments.
        /// </summary>
        /// <param name="length"></param>
        /// <returns></returns>
        public TypeRef vecX_trampolinetype(int length) { return structType(string.Format("vecX{0}tp", length), Enumerable.Repeat(scalar_TYPE, length).ToArray()); }

        /// <summary>
        /// Specifies a `trampoline` type for a complex vector kernel arguments.
        /// </summary>
        /// <param name="length"></param>
        /// <returns></returns>
        public TypeRef cvecX_trampolinetype(int length) { return structType(string.Format("cvecX{0}tp", length), Enumerable.Repeat(scalar_TYPE, 2 * length).ToArray()); }

        /// <summary>
        /// Construct an pointer type.
        /// </summary>
        /// <param name="dstType"></param>
        /// <returns></returns>
        public TypeRef pointerType(string name, TypeRef dstType, AddressSpace addressSpace = AddressSpace.Default)
        {
            TypeRef ret;
            // A null name bypasses the cache and always builds a fresh pointer type.
            if (name != null && typeCache.TryGetValue(name, out ret))
                return ret;
            // Default is mapped to Generic before the pointer is built.
            if (addressSpace == AddressSpace.Default)
                addressSpace = AddressSpace.Generic;
            ret = LLVMcc.pointerType(dstType, (uint)addressSpace);
            if (name != null)
                typeCache[name] = ret;
            return ret;
        }

        /// <summary>
        /// Construct a structure type.
        /// </summary>
        /// <param name="types"></param>
        /// <returns></returns>
        public TypeRef structType(string name, params TypeRef[] elemTypes)
        {
            TypeRef ret;
            if (name != null && typeCache.TryGetValue(name, out ret))
                return ret;
            if (name == null)
                ret = LLVMcc.structType(elemTypes, false);
            else
            {
                // A named struct starts opaque and gets a body only if elements are given. This
                // allows a later structSetBody, for example for self-referencing types.
                ret = LLVMcc.structCreateNamed(context_ref, name);
                if (elemTypes.Length > 0)
                    LLVMcc.structSetBody(ret, elemTypes, false);
            }
            if (name != null)
                typeCache[name] = ret;
            return ret;
        }

        /// <summary>
        /// Set structure body of a named structure type.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="elemTypes"></param>
        public void structSetBody(TypeRef @struct, params TypeRef[] elemTypes)
        {
            LLVMcc.structSetBody(@struct, elemTypes, false);
        }

        /// <summary>
        /// Specify a vector type.
        /// </summary>
        /// <param name="typeRef"></param>
        /// <returns></returns>
        public TypeRef vecType(string name, TypeRef typeRef, AddressSpace addressSpace)
        {
            // A vector is laid out as {element pointer, i32 length}; matType and cubeType add one
            // i32 per extra dimension.
            return structType(name, pointerType(name + "_elemPtr", typeRef, addressSpace), int_TYPE);
        }

        /// <summary>
        /// Specify a matrix type.
        /// </summary>
        /// <param name="typeRef"></param>
        /// <returns></returns>
        public TypeRef matType(string name, TypeRef typeRef, AddressSpace addressSpace)
        {
            return structType(name, pointerType(name + "_elemPtr", typeRef, addressSpace), int_TYPE, int_TYPE);
        }

        /// <summary>
        /// Specify a 3-cube type.
        /// </summary>
        /// <param name="cubeRegion"></param>
        /// <returns></returns>
        public TypeRef cubeType(string name, TypeRef typeRef, AddressSpace addressSpace)
        {
            return structType(name, pointerType(name + "_elemPtr", typeRef, addressSpace), int_TYPE, int_TYPE, int_TYPE);
        }

        public TypeRef ncubeType(string name, TypeRef typeRef, int numDims, AddressSpace addressSpace = AddressSpace.Default)
        {
            var ptr = pointerType(name + "_elemPtr", typeRef, addressSpace);
            // The layout is the element pointer followed by numDims ints. For example numDims 3
            // gives {T*, i32, i32, i32}.
            return structType(name, CoreUtils.Prepend(Enumerable.Repeat(int_TYPE, numDims), ptr).ToArray());
        }

        /// <summary>
        /// Construct a function type.
        /// </summary>
        /// <param name="retType"></param>
        /// <param name="argTypes"></param>
        /// <returns></returns>
        public TypeRef functionType(string name, TypeRef retType, params TypeRef[] argTypes)
        {
            TypeRef ret;
            if (name != null && typeCache.TryGetValue(name, out ret))
                return ret;
            ret = LLVMcc.functionType(retType, argTypes);
            if (name != null)
                typeCache[name] = ret;
            return ret;
        }

        /// <summary>
        /// Construct a function type.
        /// </summary>
        /// <param name="retType"></param>
        /// <param name="argTypes"></param>
        /// <returns></returns>
        public TypeRef functionType(string name, TypeRef retType, LLVMArgumentDecl[] args)
        {
            var argTypes = new TypeRef[args.Length];
            for (int i = 0; i < argTypes.Length; i++)
            {
                // This applies the same argument-lowering rules as beginFunction, so a function
                // type built here matches the definition's signature.
                if ((args[i].flags & LLVMArgumentFlags.StructByPointer) > 0 && structPassedByRef && (args[i].flags & LLVMArgumentFlags.ExpandedStruct) == 0)
                {
                    argTypes[i] = pointerType(null, args[i].type);
                }
                else if ((args[i].flags & LLVMArgumentFlags.TrampolineVec) > 0)
                {
                    argTypes[i] = toTrampolineType(args[i]).type;
                }
                else
                    argTypes[i] = args[i].type;
            }
            return functionType(name, retType, argTypes);
        }

        /// <summary>
        /// Declares a function.
        /// </summary>
        /// <param name="functionName"></param>
        /// <param name="retType"></param>
        /// <param name="args"></param>
        public void declareFunction(string functionName, TypeRef retType, AddressSpace paramsAddressSpace, FunctionFlags flags, params LLVMArgumentDecl[] args)
        {
        }

        /// <summary>
        /// Starts a function definition.
        /// </summary>
        /// <param name="functionName"></param>
        /// <param name="retType"></param>
        /// <param name="paramsAddressSpace"></param>
        /// <param name="args"></param>
        public ValueRef beginFunction(string functionName, TypeRef retType, AddressSpace paramsAddressSpace, FunctionFlags flags, params LLVMArgumentDecl[] args)
        {
            List<TypeRef> argTypes = new List<TypeRef>();
            int[] argIndex = new int[args.Length];
            // With LoadParametersOnDemand, by-pointer struct parameters are marked byval and
            // nocapture.
            bool loadOnDemand = ((flags & FunctionFlags.LoadParametersOnDemand) > 0);
            if (paramsAddressSpace == AddressSpace.Default)
                paramsAddressSpace = AddressSpace.Generic;
            for (int i = 0; i < args.Length; i++)
            {
                var argType = args[i].type;
                // For example, if argument 1 is an expanded struct of 3 fields, argument 2 starts
                // at LLVM parameter 4, not 2.
                argIndex[i] = argTypes.Count; // record starting index of the argument into a flattened list of argument types (resorting to trampolines, it is possible that the number of LLVM arguments will be more than the number of "logical" kernel function arguments)
                if ((args[i].flags & LLVMArgumentFlags.StructByPointer) > 0 && structPassedByRef && (args[i].flags & LLVMArgumentFlags.ExpandedStruct) == 0) // struct passed explictly by reference is prevalent for PTX/CUDA backends
                {
                    if ((args[i].flags & LLVMArgumentFlags.TrampolineVec) > 0)
                    {
                        var tramptype = toTrampolineType(args[i]);
                        argType = LLVMcc.pointerType(tramptype.type, (uint)paramsAddressSpace);
                    }
                    else
                    {
                        argType = LLVMcc.pointerType(argType, (uint)paramsAddressSpace);
                    }
                }
                else if ((args[i].flags & LLVMArgumentFlags.TrampolineVec) > 0)
                {
                    var tramptype = toTrampolineType(args[i]);
                    argType = tramptype.type;
                }
                else if ((args[i].flags & LLVMArgumentFlags.ExpandedStruct) > 0)
                {
                    TypeRef[] structTypes;
                    if (args[i].typeRef.is_vecX())
                        structTypes = Enumerable.Repeat(LLVMcc.getElementType(argType), args[i].typeRef.length).ToArray();
                    else
                        structTypes = global::LLVM.Core.getStructElementTypes(argType);
                    if (args[i].typeRef.is_vector_or_matrix() || args[i].typeRef.is_pointerref())
                    {
                        // Only field 0, the element pointer, is moved to the CUDA global address
                        // space; the remaining fields keep their types.
                        structTypes[0] = changePointerTypeAS(structTypes[0], AddressSpace.CUDA_Global); // default argument address space of all vector elements and pointers in CUDA kernel is __global (so we have to explicitly change the address space from __default__ to __global__)
                    }
                    argTypes.AddRange(structTypes);
                    // continue skips the single Add below, because the fields were already added
                    // one by one.
                    continue;
                }

                else if ((args[i].flags & LLVMArgumentFlags.Dynamic) > 0)
                {
                    argType = changePointerTypeAS(argType, AddressSpace.CUDA_Global);
                }

                argTypes.Add(argType);
            }
            // The shared-memory pointer is appended after every other parameter. It is read back
            // below as the last parameter, so nothing may be appended after it.
            if (target == LLVMTarget.NVidia_OpenCL  || target == LLVMTarget.Generic_OpenCL)
            {
                // If we are compiling a vectorized version, we ask the OpenCL runtime provided `shared_mem` dynamically allocated buffer (available with OpenCL 1.1)
                if ((flags & FunctionFlags.UsesSharedMemory) > 0)
                {
                    // An inline callee receives a generic pointer from its caller, while a real
                    // kernel receives it in the shared address space.
                    if ((flags & FunctionFlags.Inline) > 0)
                    {
                        argTypes.Add(pointerType(null, scalar_TYPE, AddressSpace.Generic));
                    }
                    else
                    {
                        argTypes.Add(pointerType(null, scalar_TYPE, AddressSpace.CUDA_Shared));
                    }
                }
            }

            // Exported CPU functions take their structs as a C compiler passes them (cCallTypes).
            bool[] cIndirect = null;
            var cTypes = target == LLVMTarget.CPU && (flags & FunctionFlags.DLLExport) > 0 ? cCallTypes(argTypes.ToArray(), out cIndirect) : null;
            var funcType = functionType(null, retType, cTypes == null ? argTypes.ToArray() : cTypes.Select((t, k) => t ?? argTypes[k]).ToArray());
            function_ref = LLVMcc.addFunction(module, functionName, funcType);
            functionTable[functionName] = function_ref;
            // Every defined function is marked nounwind.
            LLVMcc.addFunctionAttr(function_ref, Core.Attribute.NoUnwind);

            if ((flags & FunctionFlags.KernelFunction) > 0)
            {
                // Kernels get DLL export linkage.
                LLVMcc.setLinkage(function_ref, Core.Linkage.DLLExportLinkage);
            }

            if ((flags & FunctionFlags.Inline) > 0)
            {
                LLVMcc.addFunctionAttr(function_ref, Core.Attribute.AlwaysInline);
            }

            // Allocas from alloc() go into "preamble", and endFunction later links it to "entry"
            // with a branch. The preamble must be appended first so that it is the function's
            // entry block.
            function_preamble = LLVMcc.appendBasicBlock(function_ref, "preamble");
            function_entry = LLVMcc.appendBasicBlock(function_ref, "entry");
            function_name = functionName;

            // The block cache is reset per function, and "entry" is registered so that branches by
            // that name reach it.
            moveTo(function_entry, "entry");
            blocks.Clear();
            blocks[current_block_name] = current_block;


            functionParams = new ValueRef[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                var argIndexVal = argIndex[i];
                var param = LLVMcc.getParam(function_ref, (uint)argIndexVal);
                var arg_decl = args[i];
                if (arg_decl.name != null)
                    LLVMcc.setValueName(param, arg_decl.name);

                if (arg_decl.typeRef.is_pointerref() || (arg_decl.flags & LLVMArgumentFlags.ReadOnly) > 0)
                {
                    LLVMcc.addAttribute(param, Core.Attribute.NoCapture);
                }

                if ((arg_decl.flags & LLVMArgumentFlags.StructByPointer) > 0 && structPassedByRef && 
                    (arg_decl.flags & LLVMArgumentFlags.ExpandedStruct) == 0 && (arg_decl.flags & LLVMArgumentFlags.OutputParam) == 0)
                {
                    if (loadOnDemand)
                    {
                        LLVMcc.addAttribute(param, Core.Attribute.ByVal);
                        LLVMcc.addAttribute(param, Core.Attribute.NoCapture);
                    }

                    // For NVIDIA targets, and for char arguments on every target, the by-pointer
                    // struct is loaded right away, so functionParams holds the value rather than
                    // the pointer.
                    if (target == LLVMTarget.NVidia_CUDA || target == LLVMTarget.NVidia_OpenCL || arg_decl.typeRef.type == KTypeId.iscalar) // for some reason, LLVM 3.2 requires char[] arguments to be explictly dereferenced (valid for OpenCL too)
                    {
                        stack.Push(param); // pointer
                        loadAligned();
                        param = stack.Pop();
                    }
                }

                if (cTypes != null && cTypes[argIndexVal] != null)
                    param = fromCCallType(param, argTypes[argIndexVal], cTypes[argIndexVal], cIndirect[argIndexVal]);

                if ((arg_decl.flags & LLVMArgumentFlags.TrampolineVec) > 0) // vector trampoline generation
                {
                    switch (arg_decl.typeRef.type)
                    {
                        case KTypeId.vecX:
                        case KTypeId.ivecX:
                        case KTypeId.cvecX:
                            // Trampoline steps: allocate the vector type, view the same slot as
                            // the trampoline struct, store the incoming struct there, then load
                            // the slot back as a vector.
                            if (arg_decl.typeRef.type == KTypeId.vecX)
                                alloc(vecXtype(arg_decl.typeRef.length));
                            else if (arg_decl.typeRef.type == KTypeId.ivecX)
                                alloc(ivecXtype(arg_decl.typeRef.length));
                            else
                                alloc(cvecXtype(arg_decl.typeRef.length));
                            // The dup keeps the vector-typed pointer for the final load while the
                            // copy on top is cast for the store.
                            dup();
                            if ((arg_decl.flags & LLVMArgumentFlags.StructByPointer) > 0 && structPassedByRef) // if structs are passed explicitly by value, we have to change address space (CUDA/PTX code needs explicit address space specifier - __global <---- from __default/__generic__)
                            {
                                bitCast(changePointerTypeAS(argTypes[argIndexVal], AddressSpace.Generic));
                            }
                            else
                            {
                                bitCast(pointerType(null, argTypes[argIndexVal]));
                            }
                            // store pops the parameter as the value and the cast pointer as the
                            // target, leaving the original vector pointer for load.
                            push(param);
                            store();
                            load();
                            param = stack.Pop();
                            LLVMcc.setValueName(param, arg_decl.name + "_tramp");
                            break;
                    }
                }
                else if ((arg_decl.flags & LLVMArgumentFlags.ExpandedStruct) > 0)
                {
                    TypeRef[] structTypes;
                    if (args[i].typeRef.is_vecX())
                        structTypes = Enumerable.Repeat(LLVMcc.getElementType(arg_decl.type), args[i].typeRef.length).ToArray();
                    else
                        structTypes = LLVMcc.getStructElementTypes(arg_decl.type);
                    for (int j = 0; j < structTypes.Length; j++)
                    {
                        // Each expanded field is its own LLVM parameter, starting at argIndexVal,
                        // and all of them are pushed in order to be rebuilt into one value.
                        stack.Push(LLVMcc.getParam(function_ref, (uint)(argIndexVal + j)));
                        // On NVIDIA OpenCL the element pointer in field 0 is converted from global
                        // to generic before the value is rebuilt.
                        if (target == LLVMTarget.NVidia_OpenCL && j == 0)
                        {
                            if (args[i].typeRef.is_vector_or_matrix() || args[i].typeRef.is_pointerref())
                            {
                                func.ptrGlobalToGeneric(LLVMcc.getElementType(structTypes[0]));
                            }
                        }
                    }
                    if (args[i].typeRef.is_vecX())
                        make_vecX(arg_decl.type, structTypes.Length, false);
                    else
                        make_struct(arg_decl.type, structTypes.Length);
                    param = stack.Pop();
                }
                else if ((args[i].flags & LLVMArgumentFlags.Dynamic) > 0)
                {
                    LLVMcc.addAttribute(param, Core.Attribute.NoCapture);
                    stack.Push(param);
                    // Dynamic arguments are converted to generic pointers, and the converted value
                    // is what readArg returns.
                    func.ptrGlobalToGeneric(LLVMcc.getElementType(arg_decl.type));
                    name(arg_decl.name + "_gen");
                    param = stack.Pop();
                }

                functionParams[i] = param;
            }




            if (target == LLVMTarget.NVidia_OpenCL || target == LLVMTarget.Generic_OpenCL)
            {
                // If we are compiling a vectorized version, we ask the OpenCL runtime provided `shared_mem` dynamically allocated buffer (available with OpenCL 1.1)
                if ((flags & FunctionFlags.UsesSharedMemory) > 0)
                {
                    // The shared-memory pointer is the last LLVM parameter, matching the order in
                    // which argTypes was built above.
                    var sharedPtr = LLVMcc.getParam(function_ref, (uint)(argTypes.Count - 1));
                    LLVMcc.addAttribute(sharedPtr, Core.Attribute.NoCapture);
                    LLVMcc.setValueName(sharedPtr, "_sharedmem");
                    stack.Push(sharedPtr);
                    // Inline functions keep the pointer as received, since their parameter is
                    // already generic.
                    if ((flags & FunctionFlags.Inline) == 0) // do not generate generic shared ptr on demand if parent function will take care of that
                    {
                        func.ptrSharedToGeneric(scalar_TYPE);
                        name("_sharedmem_gen");
                    }
                    kernel.opencl11_sharedmem = stack.Pop();
                }
            }
            
            switch (target)
            {
                case LLVMTarget.NVidia_CUDA:
                case LLVMTarget.NVidia_OpenCL:
                    // NVIDIA functions default to the PTX device convention; beginKernel switches
                    // kernels to the PTX kernel convention.
                    LLVMcc.setFunctionCallConv(function_ref, (uint)Core.CallingConvention.PTXDevice); break;
                case LLVMTarget.Generic_OpenCL: break;
                case LLVMTarget.CPU: LLVMcc.setFunctionCallConv(function_ref, (uint)Core.CallingConvention.CCallingConv); break;
            }

            return function_ref;
        }


        /// <summary>
        /// CpuEngine calls the exported CPU functions with the host's C calling convention and
        /// passes structs (MarshallableMatrix, ivec3 ...) by value as a C compiler does (x86-64
        /// System V, AArch64 AAPCS64), whereas LLVM passes a struct parameter field by field. For
        /// each struct of types this gives the parameter type that carries it the C way (null for
        /// the other types): a struct of up to 16 bytes goes in eightbyte chunks (x86-64: i64, or
        /// float, &lt;2 x float&gt;, double for the floating point ones; AArch64: an array of i64, or
        /// of its floats, at any size, when it holds up to four of one kind); a larger one, and on x86-64 one for
        /// which the registers no longer suffice, goes in memory: indirect is then set and the type
        /// is a pointer to it (byval on x86-64, a copy made by the caller on AArch64).
        /// </summary>
        private TypeRef[] cCallTypes(TypeRef[] types, out bool[] indirect)
        {
            bool aarch64 = global::LLVM.TargetMachine.getDefaultTargetTriple().StartsWith("aarch64");
            var result = new TypeRef[types.Length];
            indirect = new bool[types.Length];
            int gpr = 0, sse = 0; // x86-64 registers taken, of 6 and 8
            for (int i = 0; i < types.Length; i++)
            {
                var kind = LLVMcc.getTypeKind(types[i]);
                if (kind != TypeKind.StructTypeKind)
                {
                    if (kind == TypeKind.FloatTypeKind || kind == TypeKind.DoubleTypeKind || kind == TypeKind.VectorTypeKind) sse++; else gpr++;
                    continue;
                }
                int size = (int)global::LLVM.Generated.Target.aBISizeOfType(targetdata, types[i]);
                var leaves = new List<Tuple<int, TypeRef>>();
                structLeaves(types[i], 0, leaves);
                Func<TypeRef, bool> isFloat = t => LLVMcc.getTypeKind(t) == TypeKind.FloatTypeKind || LLVMcc.getTypeKind(t) == TypeKind.DoubleTypeKind;
                if (aarch64 && leaves.Count <= 4 && leaves.All(l => isFloat(l.Item2) && LLVMcc.getTypeKind(l.Item2) == LLVMcc.getTypeKind(leaves[0].Item2)))
                    result[i] = LLVMcc.arrayType(leaves[0].Item2, (uint)leaves.Count); // in floating point registers, up to 32 bytes
                else if (size > 16)
                {
                    indirect[i] = true;
                    result[i] = LLVMcc.pointerType(types[i], 0);
                }
                else if (aarch64)
                    result[i] = LLVMcc.arrayType(long_TYPE, (uint)(size + 7) / 8);
                else
                {
                    var chunks = new TypeRef[(size + 7) / 8];
                    for (int c = 0; c < chunks.Length; c++)
                    {
                        var inChunk = leaves.Where(l => l.Item1 / 8 == c).ToArray();
                        if (inChunk.All(l => isFloat(l.Item2)))
                            chunks[c] = inChunk.Length == 2 ? LLVMcc.vectorType(float32_TYPE, 2) : inChunk[0].Item2;
                        else
                            chunks[c] = long_TYPE;
                    }
                    int g = chunks.Count(c => c == long_TYPE), s = chunks.Length - g;
                    indirect[i] = gpr + g > 6 || sse + s > 8;
                    if (!indirect[i])
                    {
                        gpr += g; sse += s;
                    }
                    result[i] = indirect[i] ? LLVMcc.pointerType(types[i], 0) : LLVMcc.structType(chunks, false);
                }
            }
            return result;
        }

        /// <summary>
        /// The scalar fields of a struct or array type, with their offsets in bytes.
        /// </summary>
        private void structLeaves(TypeRef type, int offset, List<Tuple<int, TypeRef>> leaves)
        {
            switch (LLVMcc.getTypeKind(type))
            {
                case TypeKind.StructTypeKind:
                    var fields = LLVMcc.getStructElementTypes(type);
                    for (uint k = 0; k < fields.Length; k++)
                        structLeaves(fields[k], offset + (int)global::LLVM.Generated.Target.offsetOfElement(targetdata, type, k), leaves);
                    break;
                case TypeKind.ArrayTypeKind:
                    var elem = LLVMcc.getElementType(type);
                    int elemSize = (int)global::LLVM.Generated.Target.aBISizeOfType(targetdata, elem);
                    for (int k = 0; k < LLVMcc.getArrayLength(type); k++)
                        structLeaves(elem, offset + k * elemSize, leaves);
                    break;
                default:
                    leaves.Add(Tuple.Create(offset, type));
                    break;
            }
        }

        /// <summary>
        /// The struct value of a parameter passed as cCallTypes says: loaded through the pointer
        /// (byval on x86-64), or stored as its C type and loaded back as the struct.
        /// </summary>
        private ValueRef fromCCallType(ValueRef param, TypeRef structType, TypeRef cType, bool indirect)
        {
            if (indirect)
            {
                if (!global::LLVM.TargetMachine.getDefaultTargetTriple().StartsWith("aarch64"))
                    LLVMcc.addAttribute(param, Core.Attribute.ByVal);
                stack.Push(param);
            }
            else
            {
                alloc(cType);
                dup();
                stack.Push(param);
                store();
                bitCast(pointerType(null, structType));
            }
            load();
            return stack.Pop();
        }

        /// <summary>
        /// Finds a function by its name.
        /// </summary>
        /// <param name="function_name"></param>
        /// <returns></returns>
        public ValueRef findFunction(string function_name, bool raiseException = true)
        {
            ValueRef function;
            if (!functionTable.TryGetValue(function_name, out function))
                if (raiseException)
                    throw new GenericCompilerException(string.Format("LLVM - internal error: cannot find function `{0}`!", function_name));
            return function;
        }

        /// <summary>
        /// Finds a type by its name.
        /// </summary>
        /// <param name="type_name"></param>
        /// <returns></returns>
        public TypeRef findType(string type_name)
        {
            TypeRef ret;
            if (!typeCache.TryGetValue(type_name, out ret))
                throw new GenericCompilerException(string.Format("LLVM - internal error: cannot find type `{0}`!", type_name));
            return ret;
        }
        #endregion

        /// <summary>
        /// Moves to a given block.
        /// </summary>
        /// <param name="label"></param>
        private void moveTo(BasicBlockRef block, string blockName)
        {
            this.current_block = block;
            this.current_block_name = blockName;
            LLVMcc.positionBuilderAtEnd(builder, current_block);
        }


        /// <summary>
        /// Move to function preamble.
        /// </summary>
        public void moveToPreamble()
        {
            LLVMcc.positionBuilderAtEnd(builder, function_preamble);
        }


        /// <summary>
        /// Return to realtime generation.
        /// </summary>
        public void returnFromPreamble()
        {
            LLVMcc.positionBuilderAtEnd(builder, current_block);
        }


        /// <summary>
        /// Assigns a name to the topmost variable on the compilation stack.
        /// </summary>
        /// <param name="name"></param>
        public void name(string name)
        {
            var val = stack.Pop();
            LLVMcc.setValueName(val, name);
            stack.Push(val);
        }

        /// <summary>
        /// Begin a kernel.
        /// </summary>
        public ValueRef beginKernel(string kernelName, LLVMKernelFlags flags, int dims, params LLVMArgumentDecl[] args)
        {
            var arglist = new List<LLVMArgumentDecl>(args);
            int poslocation = -1;
            int blkposlocation = -1;
            int blkdimlocation = -1;
            int blkidxlocation = -1;
            int blkcntlocation = -1;
            int warpsizelocation = -1;

            var addr_space = AddressSpace.Generic;
            

            var funcFlags = FunctionFlags.KernelFunction;

            switch (target) 
            {
                case LLVMTarget.CPU: 
                    // CPU kernels are emitted as inline functions, and thread coordinates arrive
                    // as extra trailing arguments. Each location records the argument's index for
                    // use after beginFunction.
                    funcFlags = FunctionFlags.Inline; // no signal of kernel in LLVM IL
                    if ((flags & LLVMKernelFlags.has_pos) > 0) // thread index vector in N-D execution space
                        poslocation = Add(arglist, make_int_arg_decl(dims, "pos"));
                    if ((flags & LLVMKernelFlags.has_blkpos) > 0) // thread index vector in N-D block
                        blkposlocation = Add(arglist, make_int_arg_decl(dims, "blkpos"));
                    if ((flags & LLVMKernelFlags.has_blkdim) > 0) // block dimension
                        blkdimlocation = Add(arglist, make_int_arg_decl(dims, "blkdim"));
                    if ((flags & LLVMKernelFlags.has_blkidx) > 0) // block index within N-D block
                        blkidxlocation = Add(arglist, make_int_arg_decl(dims, "blkidx"));
                    if ((flags & LLVMKernelFlags.has_blkcnt) > 0) // overall number of blocks in the execution space
                        blkcntlocation = Add(arglist, make_int_arg_decl(dims, "blkcnt"));
                    if ((flags & LLVMKernelFlags.has_warpsize) > 0) // warp size
                        warpsizelocation = Add(arglist, make_int_arg_decl(dims, "warpsize"));
                    break;
                case LLVMTarget.NVidia_CUDA:
                case LLVMTarget.NVidia_OpenCL:
                    // On NVIDIA targets the kernel parameters live in the param address space.
                    addr_space = AddressSpace.CUDA_Param; // first argument will be the kernel argument memory space
                    break;
            }

            if ((flags & LLVMKernelFlags.use_shared_mem) > 0)
            {
                funcFlags |= FunctionFlags.UsesSharedMemory;
            }

            var function = beginFunction(kernelName, void_TYPE, addr_space, funcFlags, arglist.ToArray());
            switch (target)
            {
                case LLVMTarget.NVidia_CUDA:
                case LLVMTarget.Generic_OpenCL:
                case LLVMTarget.NVidia_OpenCL:

                    if((flags & LLVMKernelFlags.has_pos) > 0) // thread index vector in N-D execution space
                        kernel.pos = PTX_MakePos(dims);
                    if ((flags & LLVMKernelFlags.has_blkpos) > 0) // thread index vector in N-D block
                        kernel.blkpos = PTX_MakeBlkPos(dims);
                    if ((flags & LLVMKernelFlags.has_blkdim) > 0) // block dimension
                        kernel.blkdim = PTX_MakeBlkDim(dims);
                    if ((flags & LLVMKernelFlags.has_blkidx) > 0) // block index within N-D block
                        kernel.blkidx = PTX_MakeBlkIdx(dims);
                    if ((flags & LLVMKernelFlags.has_blkcnt) > 0) // overall number of blocks in the execution space
                        kernel.blkcnt = PTX_MakeBlkCnt(dims);
                    if ((flags & LLVMKernelFlags.has_warpsize) > 0) // warp size
                        kernel.warpsize = PTX_MakeWarpSize();
                    // This overrides the device calling convention set in beginFunction.
                    LLVMcc.setFunctionCallConv(function_ref, (uint)Core.CallingConvention.PTXKernel);
                    break;
                case LLVMTarget.CPU: 
                    if ((flags & LLVMKernelFlags.has_pos) > 0) // thread index vector in N-D execution space
                        kernel.pos = functionParams[poslocation];
                    if ((flags & LLVMKernelFlags.has_blkpos) > 0) // thread index vector in N-D block
                        kernel.blkpos = functionParams[blkposlocation];
                    if ((flags & LLVMKernelFlags.has_blkdim) > 0) // block dimension
                        kernel.blkdim = functionParams[blkdimlocation];
                    if ((flags & LLVMKernelFlags.has_blkidx) > 0) // block index within N-D block
                        kernel.blkidx = functionParams[blkidxlocation];
                    if ((flags & LLVMKernelFlags.has_blkcnt) > 0) // overall number of blocks in the execution space
                        kernel.blkcnt = functionParams[blkcntlocation];
                    if ((flags & LLVMKernelFlags.has_warpsize) > 0) // warp size
                        kernel.warpsize = functionParams[warpsizelocation];
                    break;
            }
            

            return function;
        }

        private LLVMArgumentDecl make_int_arg_decl(int dims, string name)
        {
            // One dimension uses a plain int, while N dimensions use an ivecN passed through a
            // trampoline struct.
            return dims == 1 ?
                new LLVMArgumentDecl(int_TYPE, new KRef(KTypeId.iscalar, 1), name, LLVMArgumentFlags.None) : // size_t*
                new LLVMArgumentDecl(ivecXtype(dims), new KRef(KTypeId.ivecX, dims), name, LLVMArgumentFlags.TrampolineVec); // size_t3
        }

        private LLVMArgumentDecl toTrampolineType(LLVMArgumentDecl arg)
        {
            // Other type ids leave arg.type unchanged.
            switch (arg.typeRef.type)
            {
                case KTypeId.vecX: arg.type = vecX_trampolinetype(arg.typeRef.length); break;
                case KTypeId.ivecX: arg.type = ivecX_trampolinetype(arg.typeRef.length); break;
                case KTypeId.cvecX: arg.type = cvecX_trampolinetype(arg.typeRef.length); break;
            }
            return arg;
        }

        /// <summary>
        /// End a function definition.
        /// </summary>
        public void endFunction()
        {
            moveToPreamble();
            // The preamble is closed with a branch to "entry" here, so any alloc after endFunction
            // would land after that terminator. An empty preamble gets a nop before the branch.
            if (LLVMcc.getLastInstruction(function_preamble) == null)
                func.nop();
            LLVMcc.buildBr(builder, function_entry);
            returnFromPreamble();
        }

        /// <summary>
        /// End kernel definition.
        /// </summary>
        public void endKernel()
        {
            endFunction();
        }

        /// <summary>
        /// Assumes that a function is currently being generated and cancels it.
        /// </summary>
        public void cancelFunction()
        {
            // Only the LLVM function is deleted; the functionTable entry and the block cache are
            // left as they are.
            LLVMcc.deleteFunction(function_ref);
        }



        private static int Add<T>(List<T> list, T val)
        {
            // Returns the index of the appended item, which later selects its functionParams slot.
            var idx = list.Count;
            list.Add(val);
            return idx;
        }

        #region Pushing/Popping

        /// <summary>
        /// Reads from argument with a given index to the stack.
        /// </summary>
        /// <param name="index"></param>
        public void readArg(int index)
        {
            // This returns the value prepared in beginFunction (loaded, rebuilt or converted), not
            // necessarily the raw LLVM parameter.
            stack.Push(functionParams[index]);
        }

        /// <summary>
        /// This counts logical arguments, which can be fewer than the LLVM parameters after
        /// expansion or the shared-memory argument.
        /// </summary>
        public int argCount { get { return functionParams.Length; } }
        #endregion

        #region Constants
        /// <summary>
        /// Push constant value to the stack.
        /// </summary>
        /// <param name="val"></param>
        public void constInt(int val)
        {
            stack.Push(LLVMcc.constInt32(val));
        }

        /// <summary>
        /// Push constant value to the stack.
        /// </summary>
        /// <param name="val"></param>
        public void constInt1(bool val)
        {
            stack.Push(LLVMcc.constInt1(val));
        }

        /// <summary>
        /// Push constant value to the stack.
        /// </summary>
        /// <param name="val"></param>
        public void constInt8(sbyte val)
        {
            stack.Push(LLVMcc.constInt8(val));
        }

        /// <summary>
        /// Push constant value to the stack.
        /// </summary>
        /// <param name="val"></param>
        public void constInt16(short val)
        {
            stack.Push(LLVMcc.constInt16(val));
        }

        public void constInt32(int val)
        {
            stack.Push(LLVMcc.constInt32(val));
        }

        /// <summary>
        /// Push constant value to the stack.
        /// </summary>
        /// <param name="val"></param>
        public void constInt64(long val)
        {
            stack.Push(LLVMcc.constInt64(val));
        }


        /// <summary>
        /// Push constant value to the stack.
        /// </summary>
        /// <param name="val"></param>
        public void constUInt8(byte val)
        {
            stack.Push(LLVMcc.constUInt8(val));
        }

        /// <summary>
        /// Push constant value to the stack.
        /// </summary>
        /// <param name="val"></param>
        public void constUInt16(ushort val)
        {
            stack.Push(LLVMcc.constUInt16(val));
        }

        public void constUInt32(uint val)
        {
            stack.Push(LLVMcc.constUInt32(val));
        }

        /// <summary>
        /// Push constant value to the stack.
        /// </summary>
        /// <param name="val"></param>
        public void constUInt64(ulong val)
        {
            stack.Push(LLVMcc.constUInt64(val));
        }


        /// <summary>
        /// Push constant value to the stack.
        /// </summary>
        /// <param name="val"></param>
        public void constScalar(double val)
        {
            // A 4-byte scalar narrows the double to float, so the constant is rounded to single
            // precision.
            if (scalar_SIZE == 4)
                stack.Push(LLVMcc.constFloat((float)val));
            else
                stack.Push(LLVMcc.constDouble(val));
        }

        /// <summary>
        /// Push constant complex to the stack.
        /// </summary>
        /// <param name="a"></param>
        public void constComplex(Complex a)
        {
            constScalar(a.re);
            constScalar(a.im);
            // The real part is pushed before the imaginary part, matching lanes 0 and 1.
            make_vecX(complex_TYPE, 2);
        }

        public void constString(string val)
        {
            // The string becomes a global byte array. A char* to its first element is stored in a
            // stack slot and loaded back, so the loaded pointer is what remains.
            var constArrayPtr = declGlobalString(val, AddressSpace.Generic);
            alloc(pvoid_TYPE); // string*
            var mem = tag();
            push(constArrayPtr);
            constInt32(0); // first element of a char[]
            readVecXIndirectByRef(); // char*
            store();
            push(mem);
            load();
        }

        public void constNullPtr(TypeRef typeRef, bool addPointer = false)
        {
            if (addPointer)
                typeRef = pointerType(null, typeRef);
            stack.Push(LLVMcc.constPointerNull(typeRef));
        }

        /// <summary>
        /// Push structure constant. Takes `count` values from the compilation stack.
        /// </summary>
        /// <param name="count"></param>
        public void constStruct(int count)
        {
            ValueRef[] @params = Pop(count);
            push(LLVMcc.constStruct(@params, true));
        }

        /// <summary>
        /// Push structure constant. Takes `count` values from the compilation stack.
        /// </summary>
        /// <param name="count"></param>
        public void constStruct(TypeRef typeRef, int count)
        {
            ValueRef[] @params = Pop(count);
            push(LLVMcc.constNamedStruct(typeRef, @params));
        }
        #endregion

        /// <summary>
        /// Allocates stack memory of the type.
        /// NOTE:  A new alloca instruction is placed into the preamble block which is executed once upon
        ///        entry to the function. An alloca instruction in the preamble block is best (re)used as 
        ///        its stack space is allocated once upon entering the function.
        ///        Encountering an alloca instruction outside of the preamble block may mean stack space
        ///        is repeatedly allocated upon each execution of the basic block.
        /// </summary>
        /// <param name="type"></param>
        public void alloc(TypeRef valueType)
        {
            // counter gives each slot a distinct name: stack1, stack2 and so on.
            counter++;
            moveToPreamble();
            stack.Push(LLVMcc.buildAlloca(builder, valueType, string.Concat("stack", counter)));
            returnFromPreamble();
        }

        public void arrayAlloc(TypeRef elemType)
        {
            var size = stack.Pop();
            // Unlike alloc(TypeRef), this is built at the current position and not in the
            // preamble.
            stack.Push(LLVMcc.buildArrayAlloca(builder, elemType, size, string.Empty));
        }

        /// <summary>
        /// Gets type of a constant.
        /// </summary>
        /// <param name="valueRef"></param>
        /// <returns></returns>
        public TypeRef typeOf(ValueRef valueRef)
        {
            return LLVMcc.typeOf(valueRef);
        }

        /// <summary>
        /// Pushes size of the evaluated type to the stack.
        /// </summary>
        /// <param name="type"></param>
        public void sizeOf(TypeRef typeRef)
        {
            stack.Push(LLVMcc.sizeOf(typeRef));
        }

        /// <summary>
        /// Dynamic allocation on the stack.
        /// </summary>
        public void alloc()
        {
            // Spills a value into a new preamble slot and leaves the slot's pointer on the stack.
            ValueRef value = stack.Pop();
            alloc(typeOf(value));
            ValueRef vout = tag();
            stack.Push(value);
            store();
            stack.Push(vout);
        }

        /// <summary>
        /// Pops out several values from the stack.
        /// </summary>
        /// <param name="count"></param>
        /// <returns></returns>
        public ValueRef[] Pop(int count)
        {
            ValueRef[] ret = new ValueRef[count];
            for (int i = 0; i < count; i++)
                ret[count - 1 - i] = stack.Pop(); ;
            return ret;
        }

        /// <summary>
        /// Pop a single value from the stack.
        /// </summary>
        /// <returns></returns>
        public ValueRef Pop()
        {
            return  stack.Pop();
        }

        /// <summary>
        /// Push a value on the stack.
        /// </summary>
        /// <param name="val"></param>
        public void push(ValueRef val)
        {
            stack.Push(val);
        }
        /// <summary>
        /// Creates a vector out of `count` stack values.
        /// </summary>
        /// <param name="count"></param>
        public void make_vecX(TypeRef vecXtype, int count, bool complexValued = false)
        {
            if (complexValued) count *= 2;
            ValueRef[] vals = Pop(count);
            // When every value is constant the result is a constant vector. Otherwise an
            // insertelement chain is built, starting from an all-undef vector.
            if (vals.All(LLVMcc.isConstant))
            {
                stack.Push(LLVMcc.constVector(vals));
            }
            else
            {
                // The lane type comes from vecXtype's element type, so complex_TYPE yields scalar
                // lanes.
                TypeRef vecType = LLVMcc.getElementType(vecXtype);
                ValueRef undef = LLVMcc.getUndef(vecType);
                ValueRef[] undefVals = new ValueRef[count];
                for (int i = 0; i < count; i++)
                    undefVals[i] = undef;
                var vec = LLVMcc.constVector(undefVals);
                for (int i = 0; i < count; i++)
                {
                    var pos = LLVMcc.constInt32(i);
                    vec = LLVMcc.buildInsertElement(builder, vec, vals[i], pos, string.Empty);
                }
                stack.Push(vec);
            }
        }


        /// <summary>
        /// Creates a vector out of `count` stack values in memory. Leaves a pointer to newly created vector on the stack.
        /// </summary>
        /// <param name="count"></param>
        public void make_vecX_ptr(TypeRef vecXtype, int count)
        {
            ValueRef[] vals = Pop(count);
            alloc(vecXtype);
            var vec = stack.Pop();
            var start = LLVMcc.constInt32(0);
            for (int i = 0; i < vals.Length; i++)
            {
                var index = LLVMcc.constInt32(i);
                // The {0, i} GEP addresses lane or field i inside the slot.
                var elemPtr = LLVMcc.buildGEP(builder, vec, new ValueRef[]{ start, index }, string.Empty);
                LLVMcc.buildStore(builder, vals[i], elemPtr);
            }
            stack.Push(vec);
        }

        /// <summary>
        /// Creates a structure out of `count` stack values in memory. Leaves a pointer to newly created vector on the stack.
        /// </summary>
        /// <param name="count"></param>
        public void make_struct_ptr(TypeRef structType, int count)
        {
            ValueRef[] vals = Pop(count);
            alloc(structType);
            var vec = stack.Pop();
            for (int i = 0; i < vals.Length; i++)
            {
                var elemPtr = LLVMcc.buildStructGEP(builder, vec, (uint)i, string.Empty);
                LLVMcc.buildStore(builder, vals[i], elemPtr);
            }
            stack.Push(vec);
        }


        /// <summary>
        /// Creates a vector out of `count` stack values in memory. Then loads that vector from memory.
        /// </summary>
        /// <param name="count"></param>
        public void make_struct(TypeRef structType, int count)
        {
            make_struct_ptr(structType, count);
            load();
        }

        /// <summary>
        /// Store a value to memory.
        /// </summary>
        public void store()
        {
            var value = stack.Pop();
            var to = stack.Pop();
            LLVMcc.buildStore(builder, value, to);
        }
        

        public void storeAligned()
        {
            var value = stack.Pop();
            var to = stack.Pop();
            var store = LLVMcc.buildStore(builder, value, to);
            // Alignment is fixed at 4 bytes regardless of the value's type.
            LLVMcc.setAlignment(store, 4);
        }

        /// <summary>
        /// Load a value from register to the stack.
        /// </summary>
        public void load()
        {
            var valueRef = stack.Pop();
            stack.Push(LLVMcc.buildLoad(builder, valueRef, string.Empty));
        }

        /// <summary>
        /// Load a value from register to the stack.
        /// </summary>
        public void loadAligned()
        {
            var valueRef = stack.Pop();
            var load = LLVMcc.buildLoad(builder, valueRef, string.Empty);
            stack.Push(load);
            // Same fixed 4-byte alignment as storeAligned.
            LLVMcc.setAlignment(load, 4);
        }

        /// <summary>
        /// Calls a function.
        /// </summary>
        /// <param name="function"></param>
        /// <param name="nArgs"></param>
        public void call(ValueRef function, int nArgs)
        {
            ValueRef[] vals = Pop(nArgs);
            stack.Push(LLVMcc.buildCall(builder, function, vals, string.Empty));
        }


        /// <summary>
        /// Applies an operator with two scalar values.
        /// </summary>
        /// <param name="op"></param>
        public void opScalar(OperatorTypes op, int? vectorLength = null)
        {
            if (op == OperatorTypes.OP_INVERT || op == OperatorTypes.OP_NEGATE)
            {
                switch (op)
                {
                    case OperatorTypes.OP_NEGATE:
                        var opval = stack.Pop();
                        stack.Push(LLVMcc.buildFNeg(builder, opval, string.Empty));
                        break;
                    case OperatorTypes.OP_INVERT:
                        // The value is converted to int (truncating toward zero), logically
                        // negated, then converted back to float. So 0.0 gives 1.0, while 0.5
                        // truncates to 0 and also gives 1.0, and 3.7 gives 0.0.
                        f2i(vectorLength.HasValue ? ivecXtype(vectorLength.Value) : int_TYPE);
                        opInt(op, vectorLength);
                        i2f(vectorLength.HasValue ? vecXtype(vectorLength.Value) : scalar_TYPE);
                        break;
                }
                return;
            }

            // Binary operators expect the second operand on top of the stack.
            var op2val = stack.Pop();
            var op1val = stack.Pop();
            ValueRef val = default(ValueRef);
            switch (op)
            {
                case OperatorTypes.OP_ADD: val = LLVMcc.buildFAdd(builder, op1val, op2val, string.Empty); break;
                case OperatorTypes.OP_SUB: val = LLVMcc.buildFSub(builder, op1val, op2val, string.Empty); break;
                case OperatorTypes.OP_PW_MULTIPLY:
                case OperatorTypes.OP_MULTIPLY: val = LLVMcc.buildFMul(builder, op1val, op2val, string.Empty); break;
                case OperatorTypes.OP_DIVIDE: 
                case OperatorTypes.OP_PW_DIVIDE: val = LLVMcc.buildFDiv(builder, op1val, op2val, string.Empty); break;
                case OperatorTypes.OP_REMAINDER: val = LLVMcc.buildFRem(builder, op1val, op2val, string.Empty); break;
                // orderedFPComparison is never set in this class, so the unordered predicates are
                // used. Any comparison with NaN (including Eq) yields true, and the i1 result is
                // zero-extended to a 0/1 i32, or to an ivecX for vectors.
                case OperatorTypes.OP_EQUAL: val = LLVMcc.buildFCmp(builder, orderedFPComparison ? RealPredicate.RealOEQ : RealPredicate.RealUEQ, op1val, op2val, string.Empty); val = upcastI1toI32(val, vectorLength); break;
                case OperatorTypes.OP_GREATER: val = LLVMcc.buildFCmp(builder, orderedFPComparison ? RealPredicate.RealOGT : RealPredicate.RealUGT, op1val, op2val, string.Empty); val = upcastI1toI32(val, vectorLength); break;
                case OperatorTypes.OP_GREATEROREQ: val = LLVMcc.buildFCmp(builder, orderedFPComparison ? RealPredicate.RealOGE : RealPredicate.RealUGE, op1val, op2val, string.Empty); val = upcastI1toI32(val, vectorLength); break;
                case OperatorTypes.OP_LESS: val = LLVMcc.buildFCmp(builder, orderedFPComparison ? RealPredicate.RealOLT : RealPredicate.RealULT, op1val, op2val, string.Empty); val = upcastI1toI32(val, vectorLength); break;
                case OperatorTypes.OP_LESSOREQ: val = LLVMcc.buildFCmp(builder, orderedFPComparison ? RealPredicate.RealOLE :  RealPredicate.RealULE, op1val, op2val, string.Empty); val = upcastI1toI32(val, vectorLength); break;
                case OperatorTypes.OP_NOTEQUAL: val = LLVMcc.buildFCmp(builder, orderedFPComparison ? RealPredicate.RealONE :  RealPredicate.RealUNE, op1val, op2val, string.Empty); val = upcastI1toI32(val, vectorLength); break;
                case OperatorTypes.OP_POW:
                case OperatorTypes.OP_PW_POW:
                    // There is no vector pow, so for vectors each lane is extracted from both
                    // operands, passed to fpow, and the results are reassembled into a vector of
                    // the first operand's type.
                    if(vectorLength != null)
                    {
                        var vectype = typeOf(op1val);
                        for (int i = 0; i < vectorLength.Value; i++)
                        {
                            stack.Push(op1val);
                            readVecX(i);
                            stack.Push(op2val);
                            readVecX(i);
                            func.fpow();
                        }
                        make_vecX(vectype, vectorLength.Value);
                    }
                    else
                    {
                        stack.Push(op1val);
                        stack.Push(op2val);
                        func.fpow();
                    }

                    val = stack.Pop();
                    break;
                // Bitwise operations which will convert operand types to integers and perform bitwise operations (e.g. defined in MatLab)
                case OperatorTypes.OP_LOG_XOR:
                case OperatorTypes.OP_LOG_OR:
                case OperatorTypes.OP_LOG_AND:
                    // Both operands are truncated to integers before the bitwise op and the result
                    // is converted back. For example 2.7 & 3.0 becomes 2 & 3 = 2, which becomes
                    // 2.0.
                    stack.Push(op1val); f2i(vectorLength.HasValue ? ivecXtype(vectorLength.Value) : int_TYPE);
                    stack.Push(op2val); f2i(vectorLength.HasValue ? ivecXtype(vectorLength.Value) : int_TYPE);
                    opInt(op, vectorLength);
                    i2f(vectorLength.HasValue ? vecXtype(vectorLength.Value) : scalar_TYPE);
                    val = stack.Pop();
                    break;
                default:
                    throw new NotSupportedException(string.Format("LLVM backend: `{0}` is not supported for floating point numbers!",
                        op.ToCustomString()));
            }
            stack.Push(val);
        }

        private ValueRef upcastI1toI32(ValueRef c, int? vectorLength)
        {
            if (vectorLength.HasValue)
            {
                return LLVMcc.buildZExt(builder, c, ivecXtype(vectorLength.Value), string.Empty);
            }
            return LLVMcc.buildZExt(builder, c, int_TYPE, string.Empty);
        }
        public void upcastI1toI32(int? vectorLength = null)
        {
            push(upcastI1toI32(Pop(), vectorLength));
        }

        private ValueRef downcastI32toI1(ValueRef c)
        {
            return LLVMcc.buildTrunc(builder, c, bool_TYPE, string.Empty);
        }

        public void downcastI32toI1()
        {
            push(downcastI32toI1(Pop()));
        }

        public void downcastToInt()
        {
            var tmp = Pop();
            push(LLVMcc.buildTrunc(builder, tmp, int_TYPE, string.Empty));
        }

        public void opInt(OperatorTypes op, int? vectorLength = null)
        {
            ValueRef val;
            if (op == OperatorTypes.OP_NEGATE || op == OperatorTypes.OP_INVERT)
            {
                var op1val = stack.Pop();
                switch (op)
                {
                    case OperatorTypes.OP_NEGATE: val = LLVMcc.buildNeg(builder, op1val, string.Empty); break;
                    // Logical not yields 1 for zero and 0 for anything else, as an i32. For
                    // example 5 gives 0 and 0 gives 1.
                    case OperatorTypes.OP_INVERT: val = LLVMcc.buildICmp(builder, IntPredicate.IntEQ, op1val, vectorLength.HasValue ? LLVMcc.constNull(ivecXtype(vectorLength.Value)) : LLVMcc.constInt32(0), string.Empty); val = upcastI1toI32(val, vectorLength); break;
                    default: throw new NotSupportedException();
                }
                stack.Push(val);
                return;
            }

            var op2val = stack.Pop();
            var op1val_ = stack.Pop();
            switch (op)
            {
                // NSW arithmetic makes signed overflow a poison value, so wrap-around such as
                // int.MaxValue + 1 must not be relied on.
                case OperatorTypes.OP_ADD: val = LLVMcc.buildNSWAdd(builder, op1val_, op2val, string.Empty); break;
                case OperatorTypes.OP_SUB: val = LLVMcc.buildNSWSub(builder, op1val_, op2val, string.Empty); break;
                case OperatorTypes.OP_PW_MULTIPLY:
                case OperatorTypes.OP_MULTIPLY: val = LLVMcc.buildNSWMul(builder, op1val_, op2val, string.Empty); break;
                case OperatorTypes.OP_PW_DIVIDE:
                // Signed division truncates toward zero and the remainder takes the dividend's
                // sign, so -7/2 = -3 and -7 % 2 = -1. A zero divisor is undefined behaviour in the
                // emitted code.
                case OperatorTypes.OP_DIVIDE: val = LLVMcc.buildSDiv(builder, op1val_, op2val, string.Empty); break;
                case OperatorTypes.OP_REMAINDER: val = LLVMcc.buildSRem(builder, op1val_, op2val, string.Empty); break;
                case OperatorTypes.OP_EQUAL: val = LLVMcc.buildICmp(builder, IntPredicate.IntEQ, op1val_, op2val, string.Empty); val = upcastI1toI32(val, vectorLength); break;
                case OperatorTypes.OP_GREATER: val = LLVMcc.buildICmp(builder, IntPredicate.IntSGT, op1val_, op2val, string.Empty); val = upcastI1toI32(val, vectorLength); break;
                case OperatorTypes.OP_GREATEROREQ: val = LLVMcc.buildICmp(builder, IntPredicate.IntSGE, op1val_, op2val, string.Empty); val = upcastI1toI32(val, vectorLength); break;
                case OperatorTypes.OP_LESS: val = LLVMcc.buildICmp(builder, IntPredicate.IntSLT, op1val_, op2val, string.Empty); val = upcastI1toI32(val, vectorLength); break;
                case OperatorTypes.OP_LESSOREQ: val = LLVMcc.buildICmp(builder, IntPredicate.IntSLE, op1val_, op2val, string.Empty); val = upcastI1toI32(val, vectorLength); break;
                case OperatorTypes.OP_NOTEQUAL: val = LLVMcc.buildICmp(builder, IntPredicate.IntNE, op1val_, op2val, string.Empty); val = upcastI1toI32(val, vectorLength); break;
                case OperatorTypes.OP_LOG_AND: val = LLVMcc.buildAnd(builder, op1val_, op2val, string.Empty); break;
                case OperatorTypes.OP_LOG_OR: val = LLVMcc.buildOr(builder, op1val_, op2val, string.Empty); break;
                case OperatorTypes.OP_LOG_XOR: val = LLVMcc.buildXor(builder, op1val_, op2val, string.Empty); break;
                case OperatorTypes.OP_SHIFTLEFT: val = LLVMcc.buildShl(builder, op1val_, op2val, string.Empty); break;
                // The shift is arithmetic and keeps the sign, so -8 >> 1 = -4.
                case OperatorTypes.OP_SHIFTRIGHT: val = LLVMcc.buildAShr(builder, op1val_, op2val, string.Empty); break;
                case OperatorTypes.OP_POW:
                case OperatorTypes.OP_PW_POW:
                    if (vectorLength == null)
                    {
                        stack.Push(op1val_);
                        stack.Push(op2val);
                        func.pow();
                    }
                    else
                    {
                        for (int i = 0; i < vectorLength.Value; i++)
                        {
                            stack.Push(op1val_);
                            readVecX(i);
                            stack.Push(op2val);
                            readVecX(i);
                            func.pow();
                        }
                        make_vecX(ivecXtype(vectorLength.Value), vectorLength.Value);
                    }

                    val = stack.Pop();
                    break;
                default: throw new NotSupportedException(string.Format("LLVM backend: `{0}` is not supported for integer numbers!",
                    op.ToCustomString()));
            }
            stack.Push(val);
        }


        public void opLogical(OperatorTypes op)
        {
            if (op == OperatorTypes.OP_INVERT)
            {
                var op1val = stack.Pop();
                // Unlike opInt, the logical operations leave the i1 compare result without
                // widening it to i32.
                var val = LLVMcc.buildICmp(builder, IntPredicate.IntEQ, op1val, LLVMcc.constInt32(0), string.Empty);
                stack.Push(val);
                return;
            }

            var op2val = stack.Pop();
            var op1val_ = stack.Pop();
            ValueRef val2;
            switch (op)
            {
                case OperatorTypes.OP_EQUAL: val2 = LLVMcc.buildICmp(builder, IntPredicate.IntEQ, op1val_, op2val, string.Empty); break;
                case OperatorTypes.OP_GREATER: val2 = LLVMcc.buildICmp(builder, IntPredicate.IntSGT, op1val_, op2val, string.Empty); break;
                case OperatorTypes.OP_GREATEROREQ: val2 = LLVMcc.buildICmp(builder, IntPredicate.IntSGE, op1val_, op2val, string.Empty); break;
                case OperatorTypes.OP_LESS: val2 = LLVMcc.buildICmp(builder, IntPredicate.IntSLT, op1val_, op2val, string.Empty); break;
                case OperatorTypes.OP_LESSOREQ: val2 = LLVMcc.buildICmp(builder, IntPredicate.IntSLE, op1val_, op2val, string.Empty); break;
                case OperatorTypes.OP_NOTEQUAL: val2 = LLVMcc.buildICmp(builder, IntPredicate.IntNE, op1val_, op2val, string.Empty); break;
                case OperatorTypes.OP_LOG_AND: val2 = LLVMcc.buildAnd(builder, op1val_, op2val, string.Empty); break;
                case OperatorTypes.OP_LOG_OR: val2 = LLVMcc.buildOr(builder, op1val_, op2val, string.Empty); break;
                case OperatorTypes.OP_LOG_XOR: val2 = LLVMcc.buildXor(builder, op1val_, op2val, string.Empty); break;
                case OperatorTypes.OP_SHIFTLEFT: val2 = LLVMcc.buildShl(builder, op1val_, op2val, string.Empty); break;
                case OperatorTypes.OP_SHIFTRIGHT: val2 = LLVMcc.buildAShr(builder, op1val_, op2val, string.Empty); break;
                default: throw new NotSupportedException(string.Format("LLVM backend: `{0}` is not supported!",
                    op.ToCustomString()));
            }
            stack.Push(val2);
        }


    /// <summary>
    /// Form complex value out of (re), (im) on top of the stack.
    /// </summary>
    public void makeComplex()
    {
        make_vecX(complex_TYPE, 2);
    }

    /// <summary>
    /// Obtain real part of a value on the top of the stack.
    /// </summary>
    public void realPart()
    {
        readVecX(0);
    }

    /// <summary>
    /// Obtain complex part of a value on the top of the stack.
    /// </summary>
    public void imaginaryPart()
    {
        readVecX(1);
    }



    /// <summary>
    /// Checks whether a given value is constant.
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    public bool isConst(ValueRef value)
    {
        return LLVMcc.isConstant(value);
    }


    public void beginControlStructureBlock(ControlStructures type, ValueRef condition)
    {
        throw new NotSupportedException();
    }

    public void endControlStructureBlock(ControlStructures type, ValueRef condition)
    {
        throw new NotSupportedException();
    }


    public void beginForLoop(ValueRef iteratorName, ValueRef lbound, ValueRef ubound, ValueRef step, bool assumePositiveStepValue)
    {
        throw new NotSupportedException();
    }

    public void endForLoop()
    {
        throw new NotSupportedException();
    }


    /// <summary>
    /// Applies a complex operator with two complex values.
    /// </summary>
    /// <param name="op"></param>
    public void opComplex(OperatorTypes op)
    {
        if (op == OperatorTypes.OP_NEGATE || op == OperatorTypes.OP_INVERT)
        {
            var op1val = stack.Pop();
            switch (op)
            {
                case OperatorTypes.OP_NEGATE:
                    // negate the complex scalar values
                        stack.Push(op1val);
                        func.creal();
                        opScalar(OperatorTypes.OP_NEGATE);
                        stack.Push(op1val);
                        func.cimag();
                        opScalar(OperatorTypes.OP_NEGATE);
                        func.complex();
                    break; 
                case OperatorTypes.OP_INVERT: throw new NotSupportedException("LLVM backend: Bitwise inversion of a scalar number is not supported");
            }
            return;
        }
      
        var op2val = stack.Pop();
        var op1val_ = stack.Pop();
        switch (op)
        {
            case OperatorTypes.OP_ADD:
                stack.Push(op1val_); func.creal(); //real
                stack.Push(op2val); func.creal();
                addScalar();
                stack.Push(op1val_); func.cimag(); //imag
                stack.Push(op2val); func.cimag();
                addScalar();
                func.complex();
                break;
            case OperatorTypes.OP_SUB:
                stack.Push(op1val_); func.creal(); //real
                stack.Push(op2val); func.creal();
                opScalar(OperatorTypes.OP_SUB);
                stack.Push(op1val_); func.cimag(); //imag
                stack.Push(op2val); func.cimag();
                opScalar(OperatorTypes.OP_SUB);
                func.complex();
                break;
            case OperatorTypes.OP_PW_MULTIPLY:
            case OperatorTypes.OP_MULTIPLY:
                stack.Push(op1val_); func.creal();
                ValueRef real1 = stack.Pop();
                stack.Push(op2val); func.creal();
                ValueRef real2 = stack.Pop();
                stack.Push(op1val_); func.cimag();
                ValueRef imag1 = stack.Pop();
                stack.Push(op2val); func.cimag();
                ValueRef imag2 = stack.Pop();

                // (a+bi)(c+di) = (ac - bd) + (ad + bc)i. For example (1+2i)(3+4i) = (3-8) + (4+6)i
                // = -5+10i.
                stack.Push(real1); stack.Push(real2); mulScalar(); //real
                stack.Push(imag1); stack.Push(imag2); mulScalar();
                opScalar(OperatorTypes.OP_SUB);

                stack.Push(real1); stack.Push(imag2); mulScalar(); // imag
                stack.Push(imag1); stack.Push(real2); mulScalar();
                opScalar(OperatorTypes.OP_ADD);

                func.complex();
                break;
            case OperatorTypes.OP_PW_DIVIDE:
            case OperatorTypes.OP_DIVIDE:
                stack.Push(op1val_);
                stack.Push(op2val); func.creal();
                real2 = stack.Pop();
                stack.Push(op2val); func.cimag();
                imag2 = stack.Pop();

                stack.Push(real2); func.fabs(); stack.Push(imag2); func.fabs();
                compareScalar(RealPredicate.RealULT);
                stack.Push(real2); stack.Push(imag2);
                opScalar(OperatorTypes.OP_DIVIDE);
                // ratio = re/im of the divisor. The reciprocal is then (ratio - i) / (im * (1 +
                // ratio^2)). For example 3+4i gives ratio 0.75 and denom 4 * 1.5625 = 6.25, so the
                // reciprocal is 0.12 - 0.16i, which equals (3-4i)/25.
                ValueRef ratio = stack.Pop();
                stack.Push(imag2);
                constScalar(1.0);
                stack.Push(ratio); stack.Push(ratio); mulScalar();
                addScalar();
                mulScalar();
                ValueRef denom = stack.Pop();

                stack.Push(ratio);
                stack.Push(denom);
                opScalar(OperatorTypes.OP_DIVIDE); //real
                constScalar(1.0);
                opScalar(OperatorTypes.OP_NEGATE);
                stack.Push(denom);
                opScalar(OperatorTypes.OP_DIVIDE); //imag
                func.complex();

                // ratio = im/re of the divisor. The reciprocal is then (1 - ratio i) / (re * (1 +
                // ratio^2)), which stays finite for a zero imaginary part.
                stack.Push(imag2); stack.Push(real2);
                opScalar(OperatorTypes.OP_DIVIDE);
                ratio = stack.Pop();
                stack.Push(real2);
                constScalar(1.0);
                stack.Push(ratio); stack.Push(ratio); mulScalar();
                addScalar();
                mulScalar();
                denom = stack.Pop();

                constScalar(1.0);
                stack.Push(denom);
                opScalar(OperatorTypes.OP_DIVIDE); //real
                stack.Push(ratio);
                opScalar(OperatorTypes.OP_NEGATE);
                stack.Push(denom);
                opScalar(OperatorTypes.OP_DIVIDE); //imag
                func.complex();
                // The first reciprocal is chosen when |re| < |im|, the second otherwise.
                condIf();
                // The quotient is formed as the dividend times the reciprocal selected above.
                opComplex(OperatorTypes.OP_MULTIPLY);
                break;
            case OperatorTypes.OP_EQUAL:
                stack.Push(op1val_); func.creal();
                stack.Push(op2val); func.creal();
                opScalar(op);
                stack.Push(op1val_); func.cimag();
                stack.Push(op2val); func.cimag();
                opScalar(op);
                opInt(OperatorTypes.OP_LOG_AND);
                stack.Push(upcastI1toI32(stack.Pop(), null));
                break;
            case OperatorTypes.OP_NOTEQUAL:
                stack.Push(op1val_); func.creal();
                stack.Push(op2val); func.creal();
                opScalar(op);
                stack.Push(op1val_); func.cimag();
                stack.Push(op2val); func.cimag();
                opScalar(op);
                opInt(OperatorTypes.OP_LOG_OR);
                stack.Push(upcastI1toI32(stack.Pop(), null));
                break;
            case OperatorTypes.OP_POW:
            case OperatorTypes.OP_PW_POW:
                stack.Push(op1val_);
                stack.Push(op2val);
                func.cpow();
                break;
            default: throw new NotSupportedException(string.Format("LLVM backend: `{0}` is not supported for complex numbers!",
                op.ToCustomString()));
        }
    }

    /// <summary>
    /// Applies a complex operator with a real (scalar) and a complex value.
    /// </summary>
    /// <param name="op"></param>
    public void opComplexReal(OperatorTypes op)
    {
        var op2val = stack.Pop(); // real
        var op1val_ = stack.Pop(); // complex
        switch (op)
        {
            case OperatorTypes.OP_ADD:
            case OperatorTypes.OP_SUB:
                // Adding or subtracting a real only changes the real part; the imaginary part is
                // passed through unchanged. Subtract computes z - x.
                stack.Push(op1val_); func.creal();
                stack.Push(op2val);
                opScalar(op);
                stack.Push(op1val_); func.cimag();
                func.complex();
                break;
            case OperatorTypes.OP_PW_MULTIPLY:
            case OperatorTypes.OP_MULTIPLY:
            case OperatorTypes.OP_DIVIDE:
            case OperatorTypes.OP_PW_DIVIDE:
                // Multiplying or dividing by a real scales both parts componentwise. For example
                // (2+4i)/2 = 1+2i.
                stack.Push(op1val_); func.creal();
                stack.Push(op2val);
                opScalar(op);
                stack.Push(op1val_); func.cimag();
                stack.Push(op2val);
                opScalar(op);
                func.complex();
                break;
            case OperatorTypes.OP_EQUAL:
                stack.Push(op1val_); func.creal();
                stack.Push(op2val);
                opScalar(op);
                stack.Push(op1val_); func.cimag();
                // A complex equals a real only when the real parts match and the imaginary part
                // equals 0.0. Ne holds when either of these differs.
                constScalar(0.0);
                opScalar(op);
                opInt(OperatorTypes.OP_LOG_AND);
                break;
            case OperatorTypes.OP_NOTEQUAL:
                stack.Push(op1val_); func.creal();
                stack.Push(op2val);
                opScalar(op);
                stack.Push(op1val_); func.cimag();
                constScalar(0.0);
                opScalar(op);
                opInt(OperatorTypes.OP_LOG_OR);
                break;
            case OperatorTypes.OP_POW:
            case OperatorTypes.OP_PW_POW:
                stack.Push(op1val_);
                stack.Push(op2val);
                func.crpow();
                break;
            default: throw new NotSupportedException(string.Format("LLVM backend: `{0}` is not supported for complex numbers!",
                op.ToCustomString()));
        }
    }

    /// <summary>
    /// Applies a complex operator with a complex and a real value.
    /// </summary>
    /// <param name="op"></param>
    public void opRealComplex(OperatorTypes op)
    {
        var op2val = stack.Pop(); // complex
        var op1val_ = stack.Pop(); // real
        switch (op)
        {
            case OperatorTypes.OP_ADD:
            case OperatorTypes.OP_SUB:
                stack.Push(op1val_);
                stack.Push(op2val); func.creal();
                opScalar(op);
                // Real minus complex negates the imaginary part through 0 - im. Add keeps im as 0
                // + im.
                constScalar(0.0);
                stack.Push(op2val); func.cimag();
                opScalar(op);
                func.complex();
                break;
            case OperatorTypes.OP_PW_MULTIPLY:
            case OperatorTypes.OP_MULTIPLY:
                stack.Push(op1val_);
                stack.Push(op2val); func.creal();
                opScalar(op);
                stack.Push(op1val_);
                stack.Push(op2val); func.cimag();
                opScalar(op);
                func.complex();
                break;
            case OperatorTypes.OP_DIVIDE:
            case OperatorTypes.OP_PW_DIVIDE:
                stack.Push(op2val); func.creal(); func.fabs();
                stack.Push(op2val); func.cimag(); func.fabs();
                // A real divided by a complex uses two formulas, and the one chosen depends on
                // whether |re| < |im|. The condition stays on the stack underneath both candidates
                // until condIf selects one.
                opScalar(OperatorTypes.OP_LESS); // selects which of both branches is used
                stack.Push(op2val); func.creal();
                stack.Push(op2val); func.cimag();
                opScalar(OperatorTypes.OP_DIVIDE);
                ValueRef ratio = stack.Pop();
                stack.Push(op2val); func.cimag();
                constScalar(1.0);
                stack.Push(ratio); stack.Push(ratio);
                opScalar(OperatorTypes.OP_MULTIPLY);
                opScalar(OperatorTypes.OP_ADD);
                opScalar(OperatorTypes.OP_MULTIPLY);
                ValueRef denom = stack.Pop();
                stack.Push(op1val_);
                stack.Push(ratio);
                stack.Push(denom);
                opScalar(OperatorTypes.OP_DIVIDE);
                // This is the first candidate: x/(c+di) = x*(r - i)/(c*r... ) with r = c/d and
                // denom = d(1+r^2). For example x=1 and 3+4i give 0.12 - 0.16i.
                opScalar(OperatorTypes.OP_MULTIPLY);
                stack.Push(op1val_);
                opScalar(OperatorTypes.OP_NEGATE);
                stack.Push(denom);
                opScalar(OperatorTypes.OP_DIVIDE);
                func.complex();

                stack.Push(op2val); func.cimag();
                stack.Push(op2val); func.creal();
                opScalar(OperatorTypes.OP_DIVIDE);
                ratio = stack.Pop();
                stack.Push(op2val); func.creal();
                constScalar(1.0);
                stack.Push(ratio); stack.Push(ratio);
                opScalar(OperatorTypes.OP_MULTIPLY);
                opScalar(OperatorTypes.OP_ADD);
                opScalar(OperatorTypes.OP_MULTIPLY);
                denom = stack.Pop();
                stack.Push(op1val_);
                stack.Push(denom);
                opScalar(OperatorTypes.OP_DIVIDE);
                stack.Push(op1val_);
                stack.Push(ratio);
                opScalar(OperatorTypes.OP_NEGATE);
                stack.Push(denom);
                opScalar(OperatorTypes.OP_DIVIDE);
                // This is the second candidate: r = d/c and denom = c(1+r^2), giving real part
                // x/denom and imaginary part -x*r/denom.
                opScalar(OperatorTypes.OP_MULTIPLY);
                func.complex();
                // The first candidate is chosen when |re| < |im|, the second otherwise.
                condIf();
                break;
            case OperatorTypes.OP_EQUAL:
                stack.Push(op1val_);
                stack.Push(op2val); func.creal();
                opScalar(op);
                constScalar(0.0);
                stack.Push(op2val); func.cimag();
                opScalar(op);
                opInt(OperatorTypes.OP_LOG_AND);
                break;
            case OperatorTypes.OP_NOTEQUAL:
                stack.Push(op1val_);
                stack.Push(op2val); func.creal();
                opScalar(op);
                constScalar(0.0);
                stack.Push(op2val); func.cimag();
                opScalar(op);
                opInt(OperatorTypes.OP_LOG_OR);
                break;
            case OperatorTypes.OP_POW:
            case OperatorTypes.OP_PW_POW:
                stack.Push(op1val_);
                stack.Push(op2val);
                func.rcpow();
                break;
            default: throw new NotSupportedException(string.Format("LLVM backend: `{0}` is not supported for complex numbers!",
                op.ToCustomString()));
        }
    }


        public void debugLocation(int location)
        {
        }

        #region Basic operator generation

        /// <summary>
        /// Multiply two scalars.
        /// </summary>
        public void mulScalar()
        {
            opScalar(OperatorTypes.OP_MULTIPLY);
        }

        /// <summary>
        /// Add two scalars.
        /// </summary>
        public void addScalar()
        {
            opScalar(OperatorTypes.OP_ADD);
        }

        /// <summary>
        /// Multiply two ints.
        /// </summary>
        public void mulInt()
        {
            opInt(OperatorTypes.OP_MULTIPLY);
        }

        /// <summary>
        /// Add two ints.
        /// </summary>
        public void addInt()
        {
            opInt(OperatorTypes.OP_ADD);
        }

        /// <summary>
        /// Add two complex numbers.
        /// </summary>
        public void addComplex()
        {
            opComplex(OperatorTypes.OP_ADD);
        }

        /// <summary>
        /// Multiply two complex numbers.
        /// </summary>
        public void mulComplex()
        {
            opComplex(OperatorTypes.OP_MULTIPLY);
        }

        #endregion

        #region Casting

        /// <summary>
        /// Transform scalar to int.
        /// </summary>
        public void f2i(TypeRef dstType, bool signed = true)
        {
            var from = stack.Pop();
            stack.Push(signed ? LLVMcc.buildFPToSI(builder, from, dstType, string.Empty) : 
                LLVMcc.buildFPToUI(builder, from, dstType, string.Empty));
        }

        /// <summary>
        /// Transform scalar to int.
        /// </summary>
        public ValueRef f2i(ValueRef fVal, bool signed = true)
        {
            return signed ? LLVMcc.buildFPToSI(builder, fVal, int_TYPE, string.Empty) :
                LLVMcc.buildFPToUI(builder, fVal, int_TYPE, string.Empty);
        }

        /// <summary>
        /// Transform int to scalar.
        /// </summary>
        public void i2f(TypeRef dstType, bool signed = true)
        {
            var from = stack.Pop();
            stack.Push(signed ? LLVMcc.buildSIToFP(builder, from, dstType, string.Empty) : 
                                LLVMcc.buildUIToFP(builder, from, dstType, string.Empty));
        }

        /// <summary>
        /// Transform int to scalar.
        /// </summary>
        public ValueRef i2f(ValueRef iVal, bool signed = true)
        {
            return signed ? LLVMcc.buildSIToFP(builder, iVal, scalar_TYPE, string.Empty) :
                LLVMcc.buildUIToFP(builder, iVal, scalar_TYPE, string.Empty);
        }

        /// <summary>
        /// Upcast a constant.
        /// </summary>
        public void i2i(TypeRef dstType)
        {
            var from = stack.Pop();

            stack.Push(LLVMcc.buildIntCast(builder, from, dstType, string.Empty));
        }

        /// <summary>
        /// FPExt, FPTrunc
        /// </summary>
        /// <param name="dstType"></param>
        public void fpCast(TypeRef dstType)
        {
            var opval = stack.Pop();

            stack.Push(LLVMcc.buildFPCast(builder, opval, dstType, string.Empty));
        }

        #endregion

        #region VecX/Struct manipulation
        /// <summary>
        /// Read from a vector with a given index.
        /// </summary>
        /// <param name="index"></param>
        public void readVecX()
        {
            ValueRef index = stack.Pop();
            ValueRef vector = stack.Pop();
            stack.Push(LLVMcc.buildExtractElement(builder, vector, index, string.Empty));
        }

        public void readVecX(int index)
        {
            constInt(index);
            readVecX();
        }

        public void readCVecX(bool pack)
        {
            ValueRef index = stack.Pop();
            ValueRef vector = stack.Pop();
            stack.Push(vector);
            // Complex element k occupies lanes 2k (real) and 2k+1 (imaginary). For example index 2
            // reads lanes 4 and 5.
            stack.Push(index); constInt(2); mulInt(); ValueRef realIndex = tag(); readVecX();
            stack.Push(vector);
            stack.Push(realIndex); constInt(1); addInt(); readVecX();
            if (pack) func.complex();
        }

        public void readCVecX(int index, bool pack)
        {
            constInt(index);
            readCVecX(pack);
        }

        public void addPtrIndex()
        {
            readVecByRef();
        }

        public void readVecXIndirectByRef()
        {
            ValueRef index = stack.Pop();
            ValueRef vector = stack.Pop();
            stack.Push(LLVMcc.buildGEP(builder, vector, new ValueRef[]{ LLVMcc.constInt32(0), index }, string.Empty));
        }

        public void readVecXIndirectByRef(int index)
        {
            constInt(index);
            readVecXIndirectByRef();
        }

        public void readVecXIndirect()
        {
            readVecXIndirectByRef();
            load();
        }

        public void readVecXIndirect(int index)
        {
            constInt(index);
            readVecXIndirect();
        }

        public void readVecXslice(TypeRef dstType, params int[] indices)
        {
            var ptr = stack.Pop();
            foreach (var index in indices)
            {
                stack.Push(ptr); readVecX(index);
            }
            make_vecX(dstType, indices.Length);
        }

        public void writeVecXIndirect()
        { 
            ValueRef val = stack.Pop();
            ValueRef idx = stack.Pop();
            ValueRef vec = stack.Pop();
            // The stored value is pushed back so that an assignment can be used as an expression.
            stack.Push(LLVMcc.buildGEP(builder, vec, new ValueRef[]{ LLVMcc.constInt32(0), idx }, string.Empty)); stack.Push(val); store();
            stack.Push(val);
        }

        public void writeVecXIndirect(int index)
        {
            ValueRef val = stack.Pop();
            constInt(index);
            stack.Push(val);
            writeVecXIndirect();
        }

        public void writeCVecXIndirect()
        { 
            ValueRef val = stack.Pop();
            ValueRef idx = stack.Pop();
            ValueRef vec = stack.Pop();
            stack.Push(vec); stack.Push(idx); constInt(2); mulInt(); ValueRef realIdx = tag();
            // writeVecXIndirect leaves the written value on the stack; it is popped here so that
            // only the complex value remains at the end.
            stack.Push(val); func.creal(); writeVecXIndirect(); Pop();
            stack.Push(vec); stack.Push(realIdx); constInt(1); addInt(); stack.Push(val); func.cimag(); writeVecXIndirect(); Pop();
            stack.Push(val);
        }

        public void writeCVecXIndirect(int index)
        {
            ValueRef val = stack.Pop();
            constInt(index);
            stack.Push(val);
            writeCVecXIndirect();
        }

        public void readStructField(int index)
        {
            ValueRef strct = stack.Pop();
            stack.Push(LLVMcc.buildExtractValue(builder, strct, (uint)index, string.Empty));
        }

        public void writeStructField(int index)
        {
            ValueRef field = stack.Pop();
            ValueRef strct = stack.Pop();
            stack.Push(LLVMcc.buildInsertValue(builder, strct, field, (uint)index, string.Empty));
        }

        public void readStructFieldIndirect(int index)
        {
            readStructFieldIndirectByRef(index);
            load();
        }

        public void readStructFieldIndirectByRef(int index)
        {
            var strctPtr = stack.Pop();
            stack.Push(LLVMcc.buildStructGEP(builder, strctPtr, (uint)index, string.Empty));
        }

        public void writeStructFieldIndirect(int index)
        {
            ValueRef val = stack.Pop();
            ValueRef vec = stack.Pop();
            stack.Push(LLVMcc.buildStructGEP(builder, vec, (uint)index, string.Empty)); stack.Push(val); store();
        }

        public void writeVecX()
        {
            ValueRef val = stack.Pop();
            ValueRef index = stack.Pop();
            ValueRef vec = stack.Pop();
            stack.Push(LLVMcc.buildInsertElement(builder, vec, val, index, string.Empty));
        }

        public void writeVecX(int index)
        {
            ValueRef val = stack.Pop();
            constInt(index);
            stack.Push(val);
            writeVecX();
        }

        public void writeCVecX()
        { 
            ValueRef val = stack.Pop();
            ValueRef idx = stack.Pop();
            ValueRef strct = stack.Pop();
            stack.Push(strct); stack.Push(idx); constInt(2); mulInt(); ValueRef realIdx = tag();
            stack.Push(val); func.creal(); writeVecX(); Pop();
            stack.Push(strct); stack.Push(realIdx); constInt(1); addInt(); stack.Push(val); func.cimag(); writeVecX(); Pop();
            push(val);
        }

        public void writeCVecX(int index)
        {
            ValueRef val = stack.Pop();
            constInt(index);
            stack.Push(val);
            writeCVecX();
        }

        public void readVec()
        {
            readVecByRef();
            load();
        }

        public void readVecAligned()
        {
            readVecByRef();
            loadAligned();
        }

        public void readVecByRef()
        {
            ValueRef index = stack.Pop();
            ValueRef vector = stack.Pop();
            // A single-index GEP is plain pointer arithmetic (ptr + index elements). The
            // ...Indirect variants instead use {0, index} to step into a pointed-to vector or
            // array.
            stack.Push(LLVMcc.buildGEP(builder, vector, new ValueRef[] { index }, string.Empty));
        }

        public void readVec(int index)
        {
            constInt(index);
            readVec();
        }

        public void writeVec()
        { 
            ValueRef val = stack.Pop();
            ValueRef idx = stack.Pop();
            ValueRef vec = stack.Pop();
            ValueRef ptr = LLVMcc.buildGEP(builder, vec, new ValueRef[]{ idx }, string.Empty);
            LLVMcc.buildStore(builder, val, ptr); stack.Push(val);
        }

        public void writeVecAligned()
        {
            ValueRef val = stack.Pop();
            ValueRef idx = stack.Pop();
            ValueRef vec = stack.Pop();
            ValueRef ptr = LLVMcc.buildGEP(builder, vec, new ValueRef[] { idx }, string.Empty);
            var store = LLVMcc.buildStore(builder, val, ptr);
            LLVMcc.setAlignment(store, 4);
            stack.Push(val);
        }

        public void writeVec(int index)
        {
            ValueRef val = stack.Pop();
            constInt(index);
            stack.Push(val);
            writeVec();
        }

        public void writeVecSlice(TypeRef vecXtype)
        { 
            ValueRef val = stack.Pop();
            ValueRef start = stack.Pop();
            ValueRef vec = stack.Pop();
            ValueRef dest = LLVMcc.buildGEP(builder, vec, new ValueRef[]{ start }, string.Empty);
            int count = (int)LLVMcc.getVectorSize(vecXtype);
            // The whole vector is stored in one go at vec + start through a pointer cast to the
            // vector type. The store instruction, not the value, is left on the stack.
            stack.Push(dest); bitCast(pointerType(null, vecXtype)); stack.Push(LLVMcc.buildStore(builder, val, Pop()));
        }

        #endregion

        #region Control structures

        /// <summary>
        /// Unpacks a complex value onto the stack. Also preserves the original.
        /// </summary>
        public void unpackComplex()
        {
            ValueRef val = stack.Peek();
            func.creal();
            stack.Push(val); func.cimag();
        }



        /// <summary>
        /// Integer comparison.
        /// </summary>
        /// <param name="op"></param>
        public void compareInt(IntPredicate op)
        {
            ValueRef op2val = stack.Pop();
            ValueRef op1val = stack.Pop();
            stack.Push(LLVMcc.buildICmp(builder, op, op1val, op2val, string.Empty));
        }

        /// <summary>
        /// Scalar comparison.
        /// </summary>
        /// <param name="op"></param>
        public void compareScalar(RealPredicate op)
        {
            ValueRef op2val = stack.Pop();
            ValueRef op1val = stack.Pop();
            stack.Push(LLVMcc.buildFCmp(builder, op, op1val, op2val, string.Empty));
        }

        /// <summary>
        /// Atomic compare-and-exchange.
        /// </summary>
        public void compareExchange()
        {
            var desired = stack.Pop();
            var compare = stack.Pop();
            var ptr = stack.Pop();
            stack.Push(
                LLVMcc.buildCmpXchg(builder, ptr, compare, desired, global::LLVM.Core.AtomicOrdering.AtomicOrderingMonotonic, global::LLVM.Core.SynchronizationScope.CrossThread));
            // From LLVM 3.5 cmpxchg returns a {value, success} pair. Field 0 is extracted so
            // callers always receive the old value, as with earlier versions.
            if (global::LLVM.Core.getVersion() >= new Version("3.5"))
            {
                readStructField(0);
            }
        }
        #endregion

        /// <summary>
        /// Prints the LLVM value.
        /// </summary>
        /// <param name="values"></param>
        public void print(params ValueRef[] values)
        {
            throw new NotSupportedException("LLVM backend: the function `print` has not been implemented yet!");
        }

        /// <summary>
        /// Prints with formatting.
        /// </summary>
        /// <param name="values"></param>
        public void printf(params ValueRef[] values)
        {
            throw new NotSupportedException("LLVM backend: the function `printf` has not been implemented yet!");
        }

        /// <summary>
        /// Create (or reference existing) a block with a given unique name.
        /// </summary>
        /// <param name="blockName"></param>
        private BasicBlockRef referenceBlock(string blockName)
        {
            BasicBlockRef block;
            // use a cache/dictionary to keep track of previously requested unique block labels (if they exist return reference to block, otherwise create and cache)
            if (blocks.TryGetValue(blockName, out block)) return block;
            // The LLVM block name is prefixed with the function name, but the cache is keyed by
            // the unprefixed name and is cleared in beginFunction. Names therefore only need to be
            // unique within one function.
            block = LLVMcc.appendBasicBlock(function_ref, string.Format("{0}_{1}", function_name, blockName));
            blocks.Add(blockName, block);
            return block;
        }

        /// <summary>
        /// Create a new block (unconditionally) with a given name, or a name prefix (in case a block with this name already exists).
        /// </summary>
        /// <param name="blockName"></param>
        /// <returns></returns>
        private BasicBlockRef referenceNewBlock(string blockName)
        {
            BasicBlockRef block;
            // The first request for "x" yields "x". Later ones yield "x2", "x3" and so on,
            // skipping names already in use.
            if (!blocks.TryGetValue(blockName, out block)) return referenceBlock(blockName);
            int i = 2;
            while (true)
            {
                var alt_blkName = blockName + i;
                if (!blocks.TryGetValue(alt_blkName, out block))
                {
                    return referenceBlock(alt_blkName);
                }
                i++;
            }
        }

        /// <summary>
        /// Starts the processing and moves to the block with a given unique name `blockName`.
        /// If a block with label `blockName` has not been seen before it will be created. Otherwise, IL generator will move to previously generated block.
        /// If this is not last block, it will be appended at the end.
        /// </summary>
        /// <param name="blockName"></param>
        public void beginBlock(string blockName, bool addNop = true, bool addBranch = true)
        {
            var block = referenceBlock(blockName);
            if(addBranch) 
                branch(blockName);
            moveTo(block, blockName);
            // An empty block gets a nop so it has at least one instruction, which the branch
            // checks above inspect.
            if (addNop && LLVMcc.getLastInstruction(block).Ptr == IntPtr.Zero)
                func.nop();
        }

        /// <summary>
        /// Mark block with a label and moves to it. If no block with given label exists, it will add a new one.
        /// </summary>
        /// <param name="label"></param>
        public void branch(string blockName)
        {
            var block = referenceBlock(blockName);
            var lastInstruction = LLVMcc.getLastInstruction(current_block);
            // A branch is added only if the current block is not already ended by br or switch, so
            // that a block never gets a second branch terminator. Other terminators such as ret
            // are not checked.
            if (lastInstruction.Ptr == IntPtr.Zero ||
                (LLVMcc.getInstructionOpcode(lastInstruction) != Core.Opcode.Br &&
                  LLVMcc.getInstructionOpcode(lastInstruction) != Core.Opcode.Switch))
            {
                LLVMcc.buildBr(builder, block);
            }
        }

        /// <summary>
        /// Conditional branch.
        /// </summary>
        /// <param name="blkName"></param>
        /// <param name="val"></param>
        public void branchIf(string blockName, bool val)
        {
            var block = referenceBlock(blockName);
            var block_else = referenceNewBlock(blockName + "_alt");
            // The condition is truncated from i32 to i1, so only its lowest bit counts. For
            // example 1 and 3 take the branch but 2 does not, so callers must push a 0/1 value
            // such as the zero-extended compare results built in opScalar/opInt. Afterwards the
            // builder sits in the fresh "_alt" block, which is the fall-through path.
            var valueRef = downcastI32toI1(stack.Pop());
            if (val)
                LLVMcc.buildCondBr(builder, valueRef, block, block_else);
            else 
                LLVMcc.buildCondBr(builder, valueRef, block_else, block);
            moveTo(block_else, blockName + "_alt");
        }
        
        /// <summary>
        /// Branch on `true` condition.
        /// </summary>
        /// <param name="blockName"></param>
        public void branchIfTrue(string blockName)
        {
            branchIf(blockName, true);
        }

        /// <summary>
        /// Branch on `false` condition.
        /// </summary>
        /// <param name="blockName"></param>
        public void branchIfFalse(string blockName)
        {
            branchIf(blockName, false);
        }

        /// <summary>
        /// Constructs a phi node.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="branches"></param>
        public void phi(string name, params string[] branches)
        {
            Tuple<ValueRef, BasicBlockRef>[] phiBranches = new Tuple<ValueRef, BasicBlockRef>[branches.Length];
            // Values are popped in reverse, so the last value pushed pairs with the last block
            // name in branches. The phi type is taken from the first incoming value.
            for (int i = 0; i < phiBranches.Length; i++)
                phiBranches[phiBranches.Length - 1 - i] = 
                    new Tuple<ValueRef, BasicBlockRef>(stack.Pop(), referenceBlock(branches[phiBranches.Length - 1 - i]));
            TypeRef type = LLVMcc.typeOf(phiBranches[0].Item1);
            push(LLVMcc.buildPhiWithIncoming(builder, type, phiBranches, name));
        }

        public ValueRef beginSwitch(string defaultBlockName, int numCases)
        {
            // The switch operand is popped here. The default block is created on demand if it has
            // not been referenced yet.
            var opvalue = Pop();
            var defaultBlock = referenceBlock(defaultBlockName);
            return LLVMcc.buildSwitch(builder, opvalue, defaultBlock, (uint)numCases);
        }

        public void endSwitch(ValueRef @switch)
        {
        }

        public void addCase(string blockName)
        {
            // The case value is on top and the switch instruction returned by beginSwitch is
            // beneath it, so the caller must push the switch back before each case.
            var condval = Pop();
            var opvalue = Pop();
            var destBlock = referenceBlock(blockName);
            LLVMcc.addCase(opvalue, condval, destBlock);
        }

        /// <summary>
        /// Conditional operator.
        /// </summary>
        public void condIf()
        {
            ValueRef opval2 = stack.Pop();
            ValueRef opval1 = stack.Pop();
            // Same truncation rule as in branchIf: only bit 0 of the i32 condition selects opval1.
            // A condition of 2 therefore selects opval2.
            ValueRef condition = downcastI32toI1(stack.Pop());
            stack.Push(LLVMcc.buildSelect(builder, condition, opval1, opval2, string.Empty));
        }

        /// <summary>
        /// Duplicate a value on the top the stack.
        /// </summary>
        public void dup()
        {
            stack.Push(stack.Peek());
        }

        /// <summary>
        /// Swap values on the top of the stack.
        /// </summary>
        public void swap()
        {
            ValueRef val1 = stack.Pop();
            ValueRef val2 = stack.Pop();
            stack.Push(val1);
            stack.Push(val2);
        }

        /// <summary>
        /// Returns last generated value on the stack without changing the stack state.
        /// Used for IL debug.
        /// </summary>
        /// <returns></returns>
        public ValueRef tag()
        {
            return stack.Peek();
        }


        /// <summary>
        /// Returns type of the last generated on the stack without changing the stack state.
        /// </summary>
        /// <returns></returns>
        public TypeRef tagType()
        {
            return LLVMcc.typeOf(stack.Peek());
        }
        #region Control and destroy stack

        /// <summary>
        /// Return nothing from void function.
        /// </summary>
        public void ret()
        {
            LLVMcc.buildRetVoid(builder);
        }

        /// <summary>
        /// Return value from non-void function.
        /// </summary>
        public void retArg()
        {
            LLVMcc.buildRet(builder, stack.Pop());
        }
        #endregion


        public ValueRef declGlobal(TypeRef type, string name)
        {
            // ADDRESS_SPACE_GLOBAL is set only for the NVIDIA targets. For any other target it
            // keeps the enum's default value.
            return LLVMcc.addGlobalInAddressSpace(module, type, name, (uint)ADDRESS_SPACE_GLOBAL);
        }

        public ValueRef declGlobalWithValue(TypeRef type, string name, ValueRef value, AddressSpace addressSpace = AddressSpace.Generic, bool dllExport = false)
        {
            var g = LLVMcc.addGlobalInAddressSpace(module, type, name, (uint)addressSpace);
            LLVMcc.setInitializer(g, value);
            if (dllExport)
            {
                LLVMcc.setLinkage(g, Core.Linkage.DLLExportLinkage);
                LLVMcc.setAlignment(g, 4);
            }
            return g;
        }

        public ValueRef declGlobalString(string text, AddressSpace addressSpace)
        {
            // One byte per character plus a NUL terminator, so text.Length + 1 matches the array
            // length. Characters outside ASCII become '?'.
            var asciicodepoints = Encoding.ASCII.GetBytes(text);
            var intype = LLVMcc.int8Type();
            var bytedefs = new ValueRef[asciicodepoints.Length + 1];
            for (int i = 0; i < asciicodepoints.Length; i++)
            {
                bytedefs[i] = LLVMcc.constInt(intype, asciicodepoints[i], true);
            }
            bytedefs[asciicodepoints.Length] = LLVMcc.constInt(intype, 0, true);
            var atype = LLVMcc.arrayType(intype, (uint)(text.Length + 1));
            return declGlobalWithValue(atype, "strconst", LLVMcc.constArray(intype, bytedefs), addressSpace);
        }


        /// <summary>
        /// LLVM bitcast between types.
        /// </summary>
        /// <param name="tgtType"></param>
        public void bitCast(TypeRef tgtType)
        {
            var val = stack.Pop();
            stack.Push(LLVMcc.buildBitCast(builder, val, tgtType, string.Empty));
        }

        public void constPointerCast(TypeRef tgtType)
        {
            var ptr = stack.Pop();
            var srcTypeRef = LLVMcc.typeOf(ptr);
            stack.Push(LLVMcc.constPointerCast(ptr, tgtType));
        }

        /// <summary>
        /// Gets structure field's type.
        /// </summary>
        /// <param name="functionPtrTypeRef"></param>
        /// <param name="v"></param>
        /// <returns></returns>
        public TypeRef structFieldType(TypeRef functionPtrTypeRef, int index)
        {
            return LLVMcc.getStructElementTypes(functionPtrTypeRef)[index];
        }

        /// <summary>
        /// Changes the address space of pointer type.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="addressSpace"></param>
        /// <returns></returns>
        public TypeRef changePointerTypeAS(TypeRef type, AddressSpace addressSpace)
        {
            return LLVMcc.pointerType(LLVMcc.getElementType(type), (uint)addressSpace);
        }

        /// <summary>
        /// Detects address space of a pointer value.
        /// </summary>
        /// <param name="valueRef"></param>
        /// <returns></returns>
        public AddressSpace addressSpaceOf(ValueRef valueRef)
        {
            return AddressSpace.Generic;
        }

        public void shared(TypeRef elemType)
        {
            switch (target)
            {
                case LLVMTarget.NVidia_CUDA:
                    push(PTX.sharedMem);
                    func.ptrSharedToGeneric(byte_TYPE);
                    break;
                case LLVMTarget.NVidia_OpenCL: 
                    push(kernel.opencl11_sharedmem); 
                    break;
                case LLVMTarget.CPU: 
                    push(CPU.sharedMem);
                    // On CPU, shared_mem is a global holding a pointer, so it is loaded to get the
                    // buffer address.
                    load();
                    break;
                default: throw new NotSupportedException();
            }
            
            // A void element type leaves the pointer uncast.
            if (elemType != void_TYPE)
                bitCast(pointerType(null, elemType));
        }

        /// <summary>
        /// External library function declaration.
        /// </summary>
        /// <param name="type"></param>
        public ValueRef declareExtFunction(string name, TypeRef functionType)
        {
            var functionRef = LLVMcc.addFunction(module, name, functionType);
            // Nounwind and readnone are cleared on external declarations.
            LLVMcc.removeFunctionAttr(functionRef, Core.Attribute.NoUnwind | Core.Attribute.ReadNone);
            return functionRef;
        }
        protected int _blockId; //unique block ids to generate unique block labels
        /// <summary>
        /// This counter and the one in blockName are separate, using prefixes "b" and "B".
        /// </summary>
        public string uniqueblockName()
        {
            return string.Format("b{0}", ++_blockId);
        }

        #region MCJIT-specific functions

        /// <summary>
        /// Performs code verification.
        /// </summary>
        public void verify()
        {
            var passManager = LLVMcc.createPassManager();
            global::LLVM.Generated.Transforms.Scalar.addVerifierPass(passManager);
            LLVMcc.runPassManager(passManager, module);
        }

        /// <summary>
        /// LLVM module optimization.
        /// </summary>
        public void optimize()
        {
            var passManager = LLVMcc.createPassManager();
            global::LLVM.Generated.Target.addTargetData(targetdata, passManager);
            var pmb = global::LLVM.Generated.Transforms.PassManagerBuilder.passManagerBuilderCreate();
            // NVIDIA targets use optimization level 0 and the others use level 1.
            if(target != LLVMTarget.NVidia_CUDA && target != LLVMTarget.NVidia_OpenCL)
            {
                global::LLVM.Generated.Transforms.PassManagerBuilder.passManagerBuilderSetOptLevel(pmb, 1);
            }
            else
            {
                global::LLVM.Generated.Transforms.PassManagerBuilder.passManagerBuilderSetOptLevel(pmb, 0);
            }
            global::LLVM.Generated.Transforms.PassManagerBuilder.passManagerBuilderPopulateModulePassManager(pmb, passManager);
            LLVMcc.runPassManager(passManager, module);
            LLVMcc.disposePassManager(passManager);
            global::LLVM.Generated.Transforms.PassManagerBuilder.passManagerBuilderDispose(pmb);
        }

        /// <summary>
        /// Optionally links a code to the kernel.
        /// </summary>
        /// <param name="bitcodeFile">Compiled bitcode file.</param>
        public void link(string bitcodeFile)
        {
            var buffer = LLVMcc.createMemoryBufferWithContentsOfFile(bitcodeFile);
            var mod = global::LLVM.BitReader.parseBitcode(buffer);
            string error = null;
            // linkModules returns true on failure, in which case error holds the message.
            if (LLVMcc.linkModules(module, mod, LLVMcc.LinkerMode.PreserveSource, ref error))
            {
                throw new GenericCompilerException("LLVM: error while linking modules: {0}!", error);
            }
        }

        /// <summary>
        /// Optionally links a resource IL code to the kernel.
        /// </summary>
        /// <param name="assembly"></param>
        /// <param name="resourceName"></param>
        public void link(Assembly assembly, string resourceName)
        {
            byte[] bytes;
            using (var input = assembly.GetManifestResourceStream(resourceName))
            {
                bytes = new byte[input.Length];
                input.Read(bytes, 0, bytes.Length);
            }
            var buffer = LLVMcc.createMemoryBufferWithMemoryRange(bytes, resourceName, false);
            var mod = global::LLVM.BitReader.parseBitcode(buffer);
            string error = null;
            if (LLVMcc.linkModules(module, mod, LLVMcc.LinkerMode.PreserveSource, ref error))
            {
                throw new GenericCompilerException("LLVM: error while linking modules: {0}!", error);
            }
        }

        #endregion

        #region PTX
        /// <summary>
        /// Generate PTX special functions.
        /// </summary>
        private LLVMTargetParameters PTX_Init()
        {
            PTX_SpecialFunctions PTX = new PTX_SpecialFunctions();
            TypeRef voidTypeRef = functionType(null, int_TYPE);
            global::LLVM.Target.initializeNVPTXTarget();
            // The special-register arrays are ordered y, x, z, so index 0 is y, index 1 is x and
            // index 2 is z. The 1-D helpers below read index 1 to get x, and an N-D vector built
            // from them lists y first.
            PTX.threadIdx = new[]{ LLVMcc.addFunction(module, "llvm.nvvm.read.ptx.sreg.tid.y", voidTypeRef), 
                        LLVMcc.addFunction(module, "llvm.nvvm.read.ptx.sreg.tid.x", voidTypeRef),
                        LLVMcc.addFunction(module, "llvm.nvvm.read.ptx.sreg.tid.z", voidTypeRef) };
            PTX.blockDim = new[]{LLVMcc.addFunction(module, "llvm.nvvm.read.ptx.sreg.ntid.y", voidTypeRef),
                        LLVMcc.addFunction(module, "llvm.nvvm.read.ptx.sreg.ntid.x", voidTypeRef),
                        LLVMcc.addFunction(module, "llvm.nvvm.read.ptx.sreg.ntid.z", voidTypeRef)};
            PTX.blockIdx = new[]{LLVMcc.addFunction(module, "llvm.nvvm.read.ptx.sreg.ctaid.y", voidTypeRef),
                        LLVMcc.addFunction(module, "llvm.nvvm.read.ptx.sreg.ctaid.x", voidTypeRef),
                        LLVMcc.addFunction(module, "llvm.nvvm.read.ptx.sreg.ctaid.z", voidTypeRef)};
            PTX.blockCnt = new[]{LLVMcc.addFunction(module, "llvm.nvvm.read.ptx.sreg.nctaid.y", voidTypeRef),
                        LLVMcc.addFunction(module, "llvm.nvvm.read.ptx.sreg.nctaid.x", voidTypeRef),
                        LLVMcc.addFunction(module, "llvm.nvvm.read.ptx.sreg.nctaid.z", voidTypeRef)};
            LLVMTargetParameters ti;
            ti = new LLVMTargetParameters();
            // The triple is chosen by pointer size and target: nvptx64 for 8 bytes, nvptx for 4
            // bytes, with "cuda" or "nvcl" as the OS.
            if (pointer_SIZE == 8)
            {
                ti.triple = target == LLVMTarget.NVidia_CUDA ? "nvptx64-nvidia-cuda" : "nvptx64-nvidia-nvcl";
            }
            else if (pointer_SIZE == 4)
            {
                ti.triple = target == LLVMTarget.NVidia_CUDA ? "nvptx-nvidia-cuda" : "nvptx-nvidia-nvcl";
            }
            else
                throw new GenericCompilerException("Unsupported pointer size");
            if (pointer_SIZE == 4)
            {
                ti.datalayout = "e-p:32:32:32-i1:8:8-i8:8:8-i16:16:16-i32:32:32-i64:64:64-f32:32:32-f64:64:64-v16:16:16-v32:32:32-v64:64:64-v128:128:128-n16:32:64";
            }
            else
            {
                ti.datalayout = "e-p:64:64:64-i1:8:8-i8:8:8-i16:16:16-i32:32:32-i64:64:64-f32:32:32-f64:64:64-v16:16:16-v32:32:32-v64:64:64-v128:128:128-n16:32:64";
            }
            // For CUDA, dynamic shared memory is an unsized byte array in the shared address
            // space. NVIDIA OpenCL receives it through the extra kernel parameter instead.
            if (target != LLVMTarget.NVidia_OpenCL)
            {
                var raw_type = LLVMcc.arrayType(byte_TYPE, 0);
                PTX.sharedMem = LLVMcc.addGlobalInAddressSpace(module, raw_type, "shared_mem", (uint)AddressSpace.CUDA_Shared);
                PTX.sharedMemDwords = LLVMcc.addGlobal(module, int_TYPE, "shared_mem_dwords");
            }

            this.PTX = PTX;
            return ti;
        }

        /// <summary>
        /// Generate grid coordinates.
        /// </summary>
        /// <param name="length"></param>
        /// <returns></returns>
        private ValueRef PTX_MakePos(int length)
        {
            if (length > 1)
            {
                for (int i = 0; i < length; i++)
                {
                    // Each lane is tid + ctaid * ntid. For example thread 5 in block 2 with 16
                    // threads per block gives 5 + 2*16 = 37. The operand order matters: mulInt
                    // consumes blockIdx and blockDim, then addInt adds threadIdx.
                    call(PTX.threadIdx[i], 0);
                    call(PTX.blockIdx[i], 0);
                    call(PTX.blockDim[i], 0);
                    mulInt();
                    addInt();
                }
                TypeRef vecType = ivecXtype(length);
                make_vecX(vecType, length);
            }
            else
            {
                call(PTX.threadIdx[1], 0);
                call(PTX.blockIdx[1], 0);
                call(PTX.blockDim[1], 0);
                mulInt();
                addInt();
            }
            name("pos");
            return Pop();
        }


        /// <summary>
        /// Generate thread index within block.
        /// </summary>
        /// <param name="length"></param>
        /// <returns></returns>
        private ValueRef PTX_MakeBlkPos(int length)
        {
            if (length > 1)
            {
                for (int i = 0; i < length; i++)
                {
                    call(PTX.threadIdx[i], 0);
                }
                TypeRef vecType = ivecXtype(length);
                make_vecX(vecType, length);
            }
            else
            {
                call(PTX.threadIdx[1], 0);
            }
            name("blkpos");
            return Pop();
        }

        /// <summary>
        /// Generate block dimensions.
        /// </summary>
        /// <param name="length"></param>
        /// <returns></returns>
        private ValueRef PTX_MakeBlkDim(int length)
        {
            if (length > 1)
            {
                for (int i = 0; i < length; i++)
                {
                    call(PTX.blockDim[i], 0);
                }
                TypeRef vecType = ivecXtype(length);
                make_vecX(vecType, length);
            }
            else
            {
                call(PTX.blockDim[1], 0);
            }
            name("blkdim");
            return Pop();
        }

        /// <summary>
        /// Generate block index.
        /// </summary>
        /// <param name="length"></param>
        /// <returns></returns>
        private ValueRef PTX_MakeBlkIdx(int length)
        {
            if (length > 1)
            {
                for (int i = 0; i < length; i++)
                {
                    call(PTX.blockIdx[i], 0);
                }
                TypeRef vecType = ivecXtype(length);
                make_vecX(vecType, length);
            }
            else
            {
                call(PTX.blockIdx[1], 0);
            }
            name("blkidx");
            return Pop();
        }

        /// <summary>
        /// Generate block number.
        /// </summary>
        /// <param name="length"></param>
        /// <returns></returns>
        private ValueRef PTX_MakeBlkCnt(int length)
        {
            if (length > 1)
            {
                for (int i = 0; i < length; i++)
                {
                    call(PTX.blockCnt[i], 0);
                }
                TypeRef vecType = ivecXtype(length);
                make_vecX(vecType, length);
            }
            else
            {
                call(PTX.blockCnt[1], 0);
            }
            name("blkcnt");
            return Pop();
        }

        private ValueRef PTX_MakeWarpSize()
        {
            // The warp size is emitted as the constant 32 rather than read from the device.
            return LLVMcc.constInt32(32);
        }

        #endregion

        #region OpenCL

        private bool IsIntelOpenCL()
        {
            // Intel layout is used only for the generic OpenCL target with platform "x86" or
            // "x86-64".
            return target == LLVMTarget.Generic_OpenCL && (targetPlatform == "x86" || targetPlatform == "x86-64");
        }

        /// <summary>
        /// Initialises OpenCL middleware for x86 (for debugging).
        /// </summary>
        private LLVMTargetParameters OpenCL_Init()
        {
            CL = new CL_SpecialFunctions();
            // The generic OpenCL target reuses the PTX setup. Since the target is not NVidia_CUDA,
            // it gets the nvcl triple.
            var ti = PTX_Init();
            // Intel specifics
            if (IsIntelOpenCL())
            {
                var Intel_OpenCL_workItemInfo = structType(null, int_TYPE, ivecXtype(3), ivecXtype(3), ivecXtype(3), ivecXtype(3));
                var Intel_OpenCL_workItemWrapper = structType(null, ivecXtype(4));
                CL.intel_args = structType("Intel_args",
                    pointerType(null, Intel_OpenCL_workItemInfo, AddressSpace.CUDA_Global),
                    pointerType(null, int_TYPE, AddressSpace.CUDA_Global),
                    pointerType(null, Intel_OpenCL_workItemWrapper, AddressSpace.CUDA_Global),
                    pointerType(null, Intel_OpenCL_workItemWrapper, AddressSpace.CUDA_Global),
                    pointerType(null, int_TYPE, AddressSpace.CUDA_Global),
                    pointerType(null, int_TYPE),
                    pointerType(null, byte_TYPE, AddressSpace.CUDA_Global),
                    pointerType(null, int_TYPE, AddressSpace.CUDA_Global)
                    );
            }
            return ti;
        }

        #endregion

        #region Intel's x86-64 LLVM backend

        /// <summary>
        /// Initialises non-parallel lowering of OpenCL for x86 CPUs.
        /// </summary>
        private LLVMTargetParameters CPU_Init()
        {
            var nullpval = LLVMcc.constNull(pvoid_TYPE);
            this.CPU = new CPU_SpecialFunctions();
            // Both CPU globals are exported pointers with 4-byte alignment, initialised to null.
            this.CPU.sharedMem = declGlobalWithValue(pvoid_TYPE, "shared_mem", nullpval, AddressSpace.Generic, true);
            this.CPU.sharedMemDwords = declGlobalWithValue(pvoid_TYPE, "shared_mem_dwords", nullpval, AddressSpace.Generic, true);
            var ti = new LLVMTargetParameters();
            if (pointer_SIZE == 4)
            {
                switch (RuntimeSystem.Platform)
                {
                    case RuntimeSystem.Platforms.Windows:
                        ti.triple = "i686-pc-mingw32";
                        break;
                    case RuntimeSystem.Platforms.MacOS:
                        ti.triple = "i386-apple-darwin9.8";
                        break;
                     case RuntimeSystem.Platforms.Unix:
                        ti.triple = "i386-pc-linux-gnu";
                        break;
                    default:
                        throw new GenericCompilerException("Unsupported platform");
                }
            }
            else if (pointer_SIZE == 8)
            {
               switch (RuntimeSystem.Platform)
                {
                    case RuntimeSystem.Platforms.Windows:
                        ti.triple = "x86_64-pc-mingw32";
                        break;
                    case RuntimeSystem.Platforms.MacOS:
                        ti.triple = "x86_64-apple-darwin10.0.0";
                        break;
                    case RuntimeSystem.Platforms.Unix:
                        ti.triple = global::LLVM.TargetMachine.getDefaultTargetTriple(); // the host's: x86_64 or aarch64
                        break;
                    default:
                        throw new GenericCompilerException("Unsupported platform");
                }
            }
            else
                throw new GenericCompilerException("Unsupported pointer size");
            // The host's target and asm printer must be initialised for GenerateAssembly to emit
            // its code.
            global::LLVM.Target.initializeNativeTarget();
            global::LLVM.Target.initializeNativeAsmPrinter();
            return ti;
        }

        #endregion
        private int _blockCounter;
        public string blockName()
        {
            return string.Format("B{0}", ++_blockCounter);
        }



        /// <summary>
        /// Implicit conversion to a .NET CLR representation of LLVM builder implicitly translates to actual reference
        /// to the unmanaged object (primarily useful for intrinsics).
        /// </summary>
        /// <param name="gen"></param>
        public static implicit operator BuilderRef(LLVMCodeGenerator gen)
        {
            // This hands out the builder so intrinsic helpers can emit at the current insertion
            // point.
            return gen.builder;
        }

        public void Dispose()
        {
        }
    }
}
