/*
 * Sets up the LLVM kernel function generator and its table of callable builtins, and implements
 * three CPU-backend builtins. The constructor stores the program, settings, target, sub-target and
 * output writer. It derives the bounds-check and generic-address-space switches, then registers
 * one descriptor per builtin name. Each descriptor holds a lambda that emits code only when the
 * builtin is invoked with its KRef arguments. Most lambdas go through BuiltinFunction with an
 * arity and per-type implementations from gen.func; the rest call dedicated builtin_ methods,
 * BuiltinAggregation or EmitMemAllocCall. The CPU builtins at the end push values onto gen's
 * stack, run a read on them and pop the result.
 */
using System;
using System.Collections.Generic;

using Quasar.Compiler;
using Quasar.Computations;
using Quasar.TypeSystem;
using static LLVM.Generated.Core;

namespace Quasar.Compiler.Backends.LLVM {
    public partial class LLVMKernelFunctionGen : IKernelFunctionGenerator, System.IDisposable {
        /// <summary>
        /// Defaults to "x86"; nothing in this file assigns it again.
        /// </summary>
        private string targetPlatform = "x86";

        /// <summary>
        /// Input argument declarations; starts empty and is kept apart from the output list below.
        /// </summary>
        private List<ArgumentDecl> inArgs = new List<ArgumentDecl>();
        /// <summary>
        /// Output argument declarations, the counterpart of inArgs; also starts empty.
        /// </summary>
        private List<ArgumentDecl> outArgs = new List<ArgumentDecl>();

        // contains references to instruction labels that are actually referenced and whose code has to be emitted
        private readonly HashSet<int> referencedLabels = new HashSet<int>();

        /// <summary>
        /// Table from KRefId to the backend Ref; it starts empty for each generator instance.
        /// </summary>
        private Dictionary<KRefId, Ref> valueRefs = new Dictionary<KRefId, Ref>();
        /// <summary>
        /// Holds a ValueRef under an int key for each switch end marker; starts empty.
        /// </summary>
        private Dictionary<int, ValueRef> switchEndMarkers = new Dictionary<int, ValueRef>();

        /// <summary>
        /// Named user types mapped to their QTypeInfo; the reference is readonly, but entries can
        /// still be added.
        /// </summary>
        private readonly Dictionary<string, QTypeInfo> userTypes = new Dictionary<string, QTypeInfo>();

        /// <summary>
        /// This initializer is always overwritten in the constructor, so the target passed there is
        /// what decides the value.
        /// </summary>
        private bool supportsGenericAddressSpace = true;

        /// <summary>
        /// subTarget is optional and falls back to GenericCSubTargets.NA when the caller leaves it
        /// out.
        /// </summary>
        public LLVMKernelFunctionGen(CompiledProgram program, CompilerSettings compilerSettings, LLVMTarget target, System.IO.TextWriter stdOut, GenericCSubTargets subTarget = GenericCSubTargets.NA) {
            this.program = program;
            this.compilerSettings = compilerSettings;
            this.target = target;
            this.subTarget = subTarget;
            this.stdOut = stdOut;
            // The function pointer type cache and the local function table are created fresh here
            // rather than at their declarations, so each generator starts with empty ones.
            functionPointerTypes = new Dictionary<FunctionTypeInfo, TypeRef>();
            localFunctions = new Dictionary<string, FunctionDescriptor>();

            // enable out of bounds checks according to the compiler settings
            performOutOfBoundsChecks = compilerSettings.PerformOutOfBoundChecks;

            // OpenCL does not support the generic address space
            supportsGenericAddressSpace = !(target == LLVMTarget.Generic_OpenCL);

            // Math functions
            functions = new Dictionary<QFunctionKey, LLVMFunctionDescriptor>();
            // Each lambda closes over this, so gen.func.asin and the like are read only when the
            // builtin is invoked, not here during construction. The third argument of
            // BuiltinFunction is the arity. asin fills only the builtinImplF and builtinImplC
            // slots.
            RegisterFunction(new LLVMFunctionDescriptor("asin", args =>     BuiltinFunction("asin", args, 1, builtinImplF: gen.func.asin, builtinImplC: gen.func.casin)) );
            RegisterFunction(new LLVMFunctionDescriptor("acos", args =>     BuiltinFunction("acos", args, 1, builtinImplF: gen.func.acos, builtinImplC: gen.func.cacos)));
            RegisterFunction(new LLVMFunctionDescriptor("atan", args =>     BuiltinFunction("atan", args, 1, builtinImplF: gen.func.atan, builtinImplC: gen.func.catan)));
            // atan2 takes two arguments and has only a builtinImplF implementation, with no
            // builtinImplC entry.
            RegisterFunction(new LLVMFunctionDescriptor("atan2", args =>    BuiltinFunction("atan2", args, 2, builtinImplF: gen.func.atan2)));

            // The rounding group (floor, ceil, round, frac) is single-argument and fills the
            // builtinImplF and builtinImplC slots, leaving builtinImpl empty.
            RegisterFunction(new LLVMFunctionDescriptor("floor", args =>    BuiltinFunction("floor", args, 1, builtinImplF: gen.func.floor, builtinImplC: gen.func.cfloor)));
            RegisterFunction(new LLVMFunctionDescriptor("ceil", args =>     BuiltinFunction("ceil", args, 1, builtinImplF: gen.func.ceil, builtinImplC: gen.func.cceil)));
            RegisterFunction(new LLVMFunctionDescriptor("round", args =>    BuiltinFunction("round", args, 1, builtinImplF: gen.func.round, builtinImplC: gen.func.cround)));
            RegisterFunction(new LLVMFunctionDescriptor("frac", args =>     BuiltinFunction("frac", args, 1, builtinImplF: gen.func.frac, builtinImplC: gen.func.cfrac)));

            // sin and cos follow the same one-argument pattern, pairing the plain implementation
            // in builtinImplF with its c-prefixed twin in builtinImplC.
            RegisterFunction(new LLVMFunctionDescriptor("sin", args =>      BuiltinFunction("sin", args, 1, builtinImplF: gen.func.sin, builtinImplC: gen.func.csin)));
            RegisterFunction(new LLVMFunctionDescriptor("cos", args =>      BuiltinFunction("cos", args, 1, builtinImplF: gen.func.cos, builtinImplC: gen.func.ccos)));

            // The logarithm and exponential groups follow the same pattern: one argument, a
            // builtinImplF entry and a c-prefixed builtinImplC entry.
            RegisterFunction(new LLVMFunctionDescriptor("log", args =>      BuiltinFunction("log", args, 1, builtinImplF: gen.func.log, builtinImplC: gen.func.clog)));
            RegisterFunction(new LLVMFunctionDescriptor("log2", args =>     BuiltinFunction("log2", args, 1, builtinImplF: gen.func.log2, builtinImplC: gen.func.clog2)));
            RegisterFunction(new LLVMFunctionDescriptor("log10", args =>    BuiltinFunction("log10", args, 1, builtinImplF: gen.func.log10, builtinImplC: gen.func.clog10)));

            RegisterFunction(new LLVMFunctionDescriptor("exp", args =>      BuiltinFunction("exp", args, 1, builtinImplF: gen.func.exp, builtinImplC: gen.func.cexp)));
            RegisterFunction(new LLVMFunctionDescriptor("exp2", args =>     BuiltinFunction("exp2", args, 1, builtinImplF: gen.func.exp2, builtinImplC: gen.func.cexp2)));

            // abs is one of the few builtins that fills all three slots and also passes
            // supportedByInt: true; the others with that flag are sign, angle, real and imag.
            RegisterFunction(new LLVMFunctionDescriptor("abs", args =>      BuiltinFunction("abs", args, 1, builtinImpl: gen.func.abs, builtinImplF: gen.func.fabs, builtinImplC: gen.func.cabs, supportedByInt: true)));
            // saturate pairs fsaturate with csaturate and gives no builtinImpl entry.
            RegisterFunction(new LLVMFunctionDescriptor("saturate", args => BuiltinFunction("saturate", args, 1, builtinImplF: gen.func.fsaturate, builtinImplC: gen.func.csaturate)));
            RegisterFunction(new LLVMFunctionDescriptor("sign", args =>     BuiltinFunction("sign", args, 1, builtinImpl: gen.func.sign, builtinImplF: gen.func.fsign, builtinImplC: gen.func.csign, supportedByInt: true)));
            // sqrt fills builtinImpl as well but, unlike abs and sign, does not pass
            // supportedByInt, so that argument keeps its default.
            RegisterFunction(new LLVMFunctionDescriptor("sqrt", args =>     BuiltinFunction("sqrt", args, 1, builtinImpl: gen.func.sqrt, builtinImplF: gen.func.fsqrt, builtinImplC: gen.func.csqrt)));

            // rsqrt has only a builtinImplF entry.
            RegisterFunction(new LLVMFunctionDescriptor("rsqrt", args =>    BuiltinFunction("rsqrt", args, 1, builtinImplF: gen.func.frsqrt)));

            // tan is registered with the tan and ctan implementations.
            RegisterFunction(new LLVMFunctionDescriptor("tan", args =>      BuiltinFunction("tan", args, 1, builtinImplF: gen.func.tan, builtinImplC: gen.func.ctan)));
            // The hyperbolic functions and their inverses repeat the tan pattern: one argument, an
            // F entry and a c-prefixed C entry.
            RegisterFunction(new LLVMFunctionDescriptor("sinh", args =>     BuiltinFunction("sinh", args, 1, builtinImplF: gen.func.sinh, builtinImplC: gen.func.csinh)));
            RegisterFunction(new LLVMFunctionDescriptor("cosh", args =>     BuiltinFunction("cosh", args, 1, builtinImplF: gen.func.cosh, builtinImplC: gen.func.ccosh)));
            RegisterFunction(new LLVMFunctionDescriptor("tanh", args =>     BuiltinFunction("tanh", args, 1, builtinImplF: gen.func.tanh, builtinImplC: gen.func.ctanh)));
            RegisterFunction(new LLVMFunctionDescriptor("asinh", args =>    BuiltinFunction("asinh", args, 1, builtinImplF: gen.func.asinh, builtinImplC: gen.func.casinh)));
            RegisterFunction(new LLVMFunctionDescriptor("acosh", args =>    BuiltinFunction("acosh", args, 1, builtinImplF: gen.func.acosh, builtinImplC: gen.func.cacosh)));
            RegisterFunction(new LLVMFunctionDescriptor("atanh", args =>    BuiltinFunction("atanh", args, 1, builtinImplF: gen.func.atanh, builtinImplC: gen.func.catanh)));

            // For angle, the builtinImpl and builtinImplF slots point at the zero implementations,
            // and only the builtinImplC slot computes cangle.
            RegisterFunction(new LLVMFunctionDescriptor("angle", args =>    BuiltinFunction("angle", args, 1, builtinImpl: gen.func.zero, builtinImplF: gen.func.fzero, builtinImplC: gen.func.cangle, supportedByInt: true)));

            // erf, erfc, erfinv, erfcinv, lgamma and tgamma all take one argument and register
            // only a builtinImplF entry.
            RegisterFunction(new LLVMFunctionDescriptor("erf", args =>      BuiltinFunction("erf", args, 1, builtinImplF: gen.func.erf)));
            RegisterFunction(new LLVMFunctionDescriptor("erfc", args =>     BuiltinFunction("erfc", args, 1, builtinImplF: gen.func.erfc)));
            RegisterFunction(new LLVMFunctionDescriptor("erfinv", args =>   BuiltinFunction("erfinv", args, 1, builtinImplF: gen.func.erfinv)));
            RegisterFunction(new LLVMFunctionDescriptor("erfcinv", args =>  BuiltinFunction("erfcinv", args, 1, builtinImplF: gen.func.erfcinv)));
            RegisterFunction(new LLVMFunctionDescriptor("lgamma", args =>   BuiltinFunction("lgamma", args, 1, builtinImplF: gen.func.lgamma)));
            RegisterFunction(new LLVMFunctionDescriptor("tgamma", args =>   BuiltinFunction("tgamma", args, 1, builtinImplF: gen.func.tgamma)));

            // The bitwise group registers builtinImpl and builtinImplF entries and no builtinImplC
            // entry; and, or, xor, shl and shr take two arguments, while not takes one.
            RegisterFunction(new LLVMFunctionDescriptor("and", args =>      BuiltinFunction("and", args, 2, builtinImpl: gen.func.and, builtinImplF: gen.func.fand)));
            // gen.func.@for uses C#'s verbatim identifier prefix because for is a language
            // keyword.
            RegisterFunction(new LLVMFunctionDescriptor("or", args =>       BuiltinFunction("or", args, 2, builtinImpl: gen.func.or, builtinImplF: gen.func.@for)));
            RegisterFunction(new LLVMFunctionDescriptor("xor", args =>      BuiltinFunction("xor", args, 2, builtinImpl: gen.func.xor, builtinImplF: gen.func.fxor)));
            RegisterFunction(new LLVMFunctionDescriptor("not", args =>      BuiltinFunction("not", args, 1, builtinImpl: gen.func.not, builtinImplF: gen.func.fnot)));
            RegisterFunction(new LLVMFunctionDescriptor("shl", args =>      BuiltinFunction("shl", args, 2, builtinImpl: gen.func.shl, builtinImplF: gen.func.fshl)));
            RegisterFunction(new LLVMFunctionDescriptor("shr", args =>      BuiltinFunction("shr", args, 2, builtinImpl: gen.func.shr, builtinImplF: gen.func.fshr)));

            // mirror_ext, periodize and clamp are registered with arity 2 and have builtinImpl and
            // builtinImplF entries only.
            RegisterFunction(new LLVMFunctionDescriptor("mirror_ext", args =>   BuiltinFunction("mirror_ext", args, 2, builtinImpl: gen.func.mirror_ext, builtinImplF: gen.func.fmirror_ext)));
            RegisterFunction(new LLVMFunctionDescriptor("periodize", args =>   BuiltinFunction("periodize", args, 2, builtinImpl: gen.func.periodize, builtinImplF: gen.func.fperiodize)));
            RegisterFunction(new LLVMFunctionDescriptor("clamp", args =>   BuiltinFunction("clamp", args, 2, builtinImpl: gen.func.clamp, builtinImplF: gen.func.fclamp)));

            // conj maps builtinImpl and builtinImplF to identity and only applies gen.func.conj in
            // the builtinImplC slot.
            RegisterFunction(new LLVMFunctionDescriptor("conj", args =>     BuiltinFunction("conj", args, 1, builtinImpl: gen.func.identity, builtinImplF: gen.func.identity, builtinImplC: gen.func.conj)));
            // real also uses identity for builtinImpl and builtinImplF and uses creal for
            // builtinImplC, and it passes supportedByInt: true.
            RegisterFunction(new LLVMFunctionDescriptor("real", args =>     BuiltinFunction("real", args, 1, builtinImpl: gen.func.identity, builtinImplF: gen.func.identity, builtinImplC: gen.func.creal, supportedByInt: true)));
            // imag mirrors angle: the builtinImpl and builtinImplF slots yield zero, and cimag is
            // used for builtinImplC.
            RegisterFunction(new LLVMFunctionDescriptor("imag", args =>     BuiltinFunction("imag", args, 1, builtinImpl: gen.func.zero, builtinImplF: gen.func.fzero, builtinImplC: gen.func.cimag, supportedByInt: true)));

            // pow takes two arguments and registers pow, fpow and cpow across the three slots.
            RegisterFunction(new LLVMFunctionDescriptor("pow", args =>      BuiltinFunction("pow", args, 2, builtinImpl: gen.func.pow, builtinImplF: gen.func.fpow, builtinImplC: gen.func.cpow)));
            // lerp is the only BuiltinFunction registration here with arity 3, and it has just a
            // builtinImplF entry.
            RegisterFunction(new LLVMFunctionDescriptor("lerp", args =>     BuiltinFunction("lerp", args, 3, builtinImplF: gen.func.lerp)));

            // mod is registered under the implementation names rem and frem.
            RegisterFunction(new LLVMFunctionDescriptor("mod", args =>      BuiltinFunction("mod", args, 2, builtinImpl: gen.func.rem, builtinImplF: gen.func.frem)));

            // The isinf, isnan and isfinite tests pass returnsBool: true and register only
            // builtinImplF and builtinImplC entries.
            RegisterFunction(new LLVMFunctionDescriptor("isinf", args =>    BuiltinFunction("isinf", args, 1, builtinImplF: gen.func.isInf, builtinImplC: gen.func.cisInf, returnsBool: true)));
            RegisterFunction(new LLVMFunctionDescriptor("isnan", args =>    BuiltinFunction("isnan", args, 1, builtinImplF: gen.func.isNaN, builtinImplC: gen.func.cisNaN, returnsBool: true)));
            RegisterFunction(new LLVMFunctionDescriptor("isfinite", args => BuiltinFunction("isfinite", args, 1, builtinImplF: gen.func.isFinite, builtinImplC: gen.func.cisFinite, returnsBool: true)));

            // ====== Division ==========
            RegisterFunction(new LLVMFunctionDescriptor("rcp_rn", args =>         BuiltinFunction("rcp_rn", args, 1, builtinImpl: gen.func.rcp_rn)));
            // Like rcp_rn above, the ru and rz reciprocal variants and div_approx fill only the
            // builtinImpl slot; div_approx takes two arguments.
            RegisterFunction(new LLVMFunctionDescriptor("rcp_ru", args =>         BuiltinFunction("rcp_ru", args, 1, builtinImpl: gen.func.rcp_ru)));
            RegisterFunction(new LLVMFunctionDescriptor("rcp_rz", args =>         BuiltinFunction("rcp_rz", args, 1, builtinImpl: gen.func.rcp_rz)));
            RegisterFunction(new LLVMFunctionDescriptor("div_approx", args =>     BuiltinFunction("div_approx", args, 2, builtinImpl: gen.func.div_approx)));


            // ====== Tensor properties ==========
            RegisterFunction(new LLVMFunctionDescriptor("numel", args =>    builtin_numel(args)));
            // The tensor property builtins skip BuiltinFunction and hand the raw argument array
            // straight to a dedicated builtin_ method.
            RegisterFunction(new LLVMFunctionDescriptor("ndims", args =>    builtin_ndims(args)));
            RegisterFunction(new LLVMFunctionDescriptor("size", args =>     builtin_size(args)));

            // ====== Conversion ==========
            RegisterFunction(new LLVMFunctionDescriptor("int", args =>      builtin_int(args)));
            // The conversion builtins likewise delegate directly, one builtin_ method per name.
            RegisterFunction(new LLVMFunctionDescriptor("float", args =>    builtin_float(args)));
            RegisterFunction(new LLVMFunctionDescriptor("complex", args =>  builtin_complex(args)));
            RegisterFunction(new LLVMFunctionDescriptor("cast", args =>     builtin_cast(args)));

            // ====== Global aggregation ==========
            RegisterFunction(new LLVMFunctionDescriptor("min", args =>      builtin_min(args)));
            RegisterFunction(new LLVMFunctionDescriptor("max", args =>      builtin_max(args)));
            // sum and prod go through BuiltinAggregation with the matching integer, scalar and
            // complex add or multiply operation from gen.
            RegisterFunction(new LLVMFunctionDescriptor("sum", args =>      BuiltinAggregation("sum", args, gen.addInt, gen.addScalar, gen.addComplex)));
            RegisterFunction(new LLVMFunctionDescriptor("prod", args =>     BuiltinAggregation("prod", args, gen.mulInt, gen.mulScalar, gen.mulComplex)));
            RegisterFunction(new LLVMFunctionDescriptor("mean", args =>     builtin_sum(args)));
            // maxvalue, minvalue and dotprod each have their own builtin_ method.
            RegisterFunction(new LLVMFunctionDescriptor("maxvalue", args => builtin_maxvalue(args)));
            RegisterFunction(new LLVMFunctionDescriptor("minvalue", args => builtin_minvalue(args)));
            RegisterFunction(new LLVMFunctionDescriptor("dotprod", args =>  builtin_dotprod(args)));

            // ========= Misc operations =========
            RegisterFunction(new LLVMFunctionDescriptor("copy", args =>     builtin_copy(args)));
            // copy, reshape and assert are routed directly to their builtin_ methods.
            RegisterFunction(new LLVMFunctionDescriptor("reshape", args =>  builtin_reshape(args)));
            RegisterFunction(new LLVMFunctionDescriptor("assert", args =>   builtin_assert(args)));

            // ========= Memory Allocation =========
            RegisterFunction(new LLVMFunctionDescriptor("zeros", args =>            EmitMemAllocCall(AllocationTypes.Zeros, "zeros", new QTypeInfo(QValue.Types.QVT_SCALAR), args)));
            // Each allocation lambda builds a new QTypeInfo on every call. The complex variants
            // pass QVT_COMPLEXSCALAR, while zeros, ones and uninit pass QVT_SCALAR.
            RegisterFunction(new LLVMFunctionDescriptor("czeros", args =>           EmitMemAllocCall(AllocationTypes.ComplexZeros, "czeros", new QTypeInfo(QValue.Types.QVT_COMPLEXSCALAR), args)));
            RegisterFunction(new LLVMFunctionDescriptor("ones", args =>             EmitMemAllocCall(AllocationTypes.Ones, "ones", new QTypeInfo(QValue.Types.QVT_SCALAR), args)));
            RegisterFunction(new LLVMFunctionDescriptor("shared", args =>           EmitMemAllocCall(AllocationTypes.SharedMemory, "shared", new QTypeInfo(QValue.Types.QVT_SCALAR), args)));
            RegisterFunction(new LLVMFunctionDescriptor("shared_zeros", args =>     EmitMemAllocCall(AllocationTypes.SharedMemoryZeros, "shared_zeros", new QTypeInfo(QValue.Types.QVT_SCALAR), args)));
            // cshared reuses AllocationTypes.SharedMemory and cshared_zeros reuses
            // SharedMemoryZeros, so only the QTypeInfo sets them apart from shared and
            // shared_zeros. czeros and cuninit, by contrast, have their own ComplexZeros and
            // ComplexUninitialized values.
            RegisterFunction(new LLVMFunctionDescriptor("cshared", args =>          EmitMemAllocCall(AllocationTypes.SharedMemory, "cshared", new QTypeInfo(QValue.Types.QVT_COMPLEXSCALAR), args)));
            RegisterFunction(new LLVMFunctionDescriptor("cshared_zeros", args =>    EmitMemAllocCall(AllocationTypes.SharedMemoryZeros, "cshared_zeros", new QTypeInfo(QValue.Types.QVT_COMPLEXSCALAR), args)));
            RegisterFunction(new LLVMFunctionDescriptor("uninit", args =>           EmitMemAllocCall(AllocationTypes.Unitialized, "uninit", new QTypeInfo(QValue.Types.QVT_SCALAR), args)));
            RegisterFunction(new LLVMFunctionDescriptor("cuninit", args =>          EmitMemAllocCall(AllocationTypes.ComplexUninitialized, "cuninit", new QTypeInfo(QValue.Types.QVT_COMPLEXSCALAR), args)));

            // The _T and init forms of shared allocation bypass EmitMemAllocCall and use dedicated
            // builtin_ methods.
            RegisterFunction(new LLVMFunctionDescriptor("shared_T", args =>         builtin_shared_T(args)));
            RegisterFunction(new LLVMFunctionDescriptor("shared_zeros_T", args =>   builtin_shared_zeros_T(args)));
            RegisterFunction(new LLVMFunctionDescriptor("shared_init", args =>      builtin_shared_init(args)));

            // ====== Position & Index conversion ==========
            RegisterFunction(new LLVMFunctionDescriptor("ind2pos", args =>      builtin_ind2pos(args)));
            // pos2ind and pos2indchk are registered as separate names with separate builtin_
            // methods.
            RegisterFunction(new LLVMFunctionDescriptor("pos2ind", args =>      builtin_pos2ind(args)));
            RegisterFunction(new LLVMFunctionDescriptor("pos2indchk", args =>   builtin_pos2indchk(args)));

            // ====== I/O ==========    
            RegisterFunction(new LLVMFunctionDescriptor("print", args => builtin_print(args)));
            // print and printf each have their own builtin_ method.
            RegisterFunction(new LLVMFunctionDescriptor("printf", args => builtin_printf(args)));

            // ====== CPU Backend specific functions ==========
            RegisterFunction(new LLVMFunctionDescriptor("$cpu_gridDim", args =>         builtin_cpu_gridDim(args)));
            // The CPU-backend builtins are named with a leading $ and each maps to its own
            // builtin_cpu_ method.
            RegisterFunction(new LLVMFunctionDescriptor("$cpu_blockDim", args =>        builtin_cpu_blockDim(args)));
            RegisterFunction(new LLVMFunctionDescriptor("$cpu_nThreads", args =>        builtin_cpu_nThreads(args)));
            RegisterFunction(new LLVMFunctionDescriptor("$cpu_stackalloc", args =>      builtin_cpu_stackalloc(args)));
            RegisterFunction(new LLVMFunctionDescriptor("$cpu_setupsharedmem", args =>  builtin_cpu_setupsharedmem(args)));
            RegisterFunction(new LLVMFunctionDescriptor("$cpu_tls", args =>             builtin_cpu_tls(args)));
            RegisterFunction(new LLVMFunctionDescriptor("$cpu_release", args =>         builtin_cpu_release(args)));
        }

        /// <summary>
        /// Handles $cpu_release. It checks that exactly one argument was passed, throwing
        /// ArgumentException otherwise, and hands that argument to EmitRelease.
        /// </summary>
        private KRef[] builtin_cpu_release(KRef[] args) {
            // check if only one argument is present
            if (args.Length != 1)
                throw new System.ArgumentException("$cpu_release expects exactly one argument!");

            // EmitRelease receives the KRef as passed, without first resolving it through GetRef.
            EmitRelease(args[0]);

            // The empty array signals that $cpu_release produces no value for the caller.
            return new KRef[0];
        }

        /// <summary>
        /// Handles $cpu_tls, which needs exactly two arguments: an iterator and a struct of
        /// thread-local arguments. It reads field 0 of the struct and then reads from it by
        /// reference using the iterator. The result is returned as a single new KRef.
        /// </summary>
        private KRef[] builtin_cpu_tls(KRef[] args) {
            // check if exactly two arguments are present
            if (args.Length != 2)
                throw new System.ArgumentException("$cpu_tls expects exactly two arguments!");

            // The iterator is resolved up front but pushed only after the struct field has been
            // read, so the values go onto gen's stack in the order field first, iterator second.
            var localIterator = GetRef(args[0]);

            var tlsArgs = GetRef(args[1]);
            tlsArgs.pushTo(gen);
            // readStructField(0) is issued after the struct is pushed, so it acts on that value.
            // Field 0 is the one used as the source for the by-reference read below.
            gen.readStructField(0);

            localIterator.pushTo(gen);
            gen.readVecByRef();

            // The result type is the element type of the thread-local argument's data, not the
            // type of field 0 itself.
            var retType = tlsArgs.data.get_elem_type();
            retType.type_info = retType.type_info.Copy();
            retType.type_info.flags |= QTypeInfo.Flags.None;

            // gen.Pop() takes the value produced by readVecByRef, and MakeRef pairs it with
            // retType to form the sole result.
            return new[] { MakeRef(retType, gen.Pop()) };
        }

        /// <summary>
        /// Handles $cpu_setupsharedmem. Unlike the two builtins above it does no argument count
        /// check: with fewer than two arguments, indexing args throws IndexOutOfRangeException.
        /// </summary>
        private KRef[] builtin_cpu_setupsharedmem(KRef[] args) {
            var sharedArgs = GetRef(args[0]);
            // The second argument must resolve to a ConstantRef; if it does not, the explicit cast
            // throws InvalidCastException.
            var _offset = (ConstantRef)GetRef(args[1]);

            sharedArgs.pushTo(gen);
            // The constant is truncated to int and used as the field index, so a constant of 3
            // reads field 3 indirectly by reference from the shared argument struct.
            gen.readStructFieldIndirectByRef((int)_offset.constValue);
            // The read value is named sharedmemoffset before it is popped, so the emitted code
            // carries that name.
            gen.name("sharedmemoffset");
            // The popped value is stored in sharedMemOffset, and no KRef is returned to the
            // caller.
            sharedMemOffset = gen.Pop();

            return new KRef[0];
        }
    }
}
