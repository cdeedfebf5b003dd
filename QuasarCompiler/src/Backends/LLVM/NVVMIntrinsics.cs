/*
 * Names of NVVM intrinsics and helper functions that the generator calls by string for NVIDIA
 * targets: math, atomics, address-space pointer conversions and the block barrier. Names beginning
 * llvm.nvvm. are LLVM intrinsics. The rest, such as datomicadd or nvptx_atan2f, carry no llvm.
 * prefix and so name ordinary functions that must be present in the linked module. The .i, .f and
 * .d endings pick the integer, single and double variants. Every member is a const string, so each
 * use compiles the literal in directly.
 */
namespace Quasar.Compiler.Backends.LLVM
{
    /// <summary>
    /// No access modifier is given, so the class is internal to its assembly.
    /// </summary>
    static class NVVMIntrinsics
    {
        /// <summary>Count Leading Zeros.</summary>
        public const string clz = "llvm.nvvm.clz.i";
        /// <summary>Count PopulaTion.</summary>
        public const string popc = "llvm.nvvm.popc.i";
        /// <summary>Min signed integer.</summary>
        public const string min = "llvm.nvvm.min.i";
        /// <summary>Max signed integer.</summary>
        public const string max = "llvm.nvvm.max.i";
        /// <summary>Min single.</summary>
        public const string fmin = "llvm.nvvm.fmin.f";
        /// <summary>Max single.</summary>
        public const string fmax = "llvm.nvvm.fmax.f";
        /// <summary>Min double.</summary>
        public const string dmin = "llvm.nvvm.fmin.d";
        /// <summary>Max double.</summary>
        public const string dmax = "llvm.nvvm.fmax.d";
        /// <summary>Floor single.</summary>
        public const string ffloor = "llvm.nvvm.floor.f";
        /// <summary>Floor double.</summary>
        public const string dfloor = "llvm.nvvm.floor.d";
        /// <summary>Ceiling single.</summary>
        public const string fceil = "llvm.nvvm.ceil.f";
        /// <summary>Ceiling double.</summary>
        public const string dceil = "llvm.nvvm.ceil.d";
        /// <summary>Absolute signed integer.</summary>
        public const string abs = "llvm.nvvm.abs.i";
        /// <summary>Absolute single.</summary>
        public const string fabs = "llvm.nvvm.fabs.f";
        /// <summary>Absolute double.</summary>
        public const string dabs = "llvm.nvvm.fabs.d";
        /// <summary>Round single.</summary>
        public const string fround = "llvm.nvvm.round.f";
        /// <summary>Round double.</summary>
        public const string dround = "llvm.nvvm.round.d";
        /// <summary>Truncate single.</summary>
        public const string ftrunc = "llvm.nvvm.trunc.f";
        /// <summary>Truncate double.</summary>
        public const string dtrunc = "llvm.nvvm.trunc.d";
        /// <summary>Saturate single.</summary>
        public const string fsaturate = "llvm.nvvm.saturate.f";
        /// <summary>Saturate double.</summary>
        public const string dsaturate = "llvm.nvvm.saturate.d";
        /// <summary>Exponential of base 2.</summary>
        public const string fexp2 = "llvm.nvvm.ex2.approx.f";
        /// <summary>Exponential of base 2.</summary>
        public const string dexp2 = "llvm.nvvm.ex2.approx.d";
        /// <summary>Lograithm of base 2.</summary>
        public const string flog2 = "llvm.nvvm.lg2.approx.f";
        /// <summary>Lograithm of base 2.</summary>
        public const string dlog2 = "llvm.nvvm.lg2.approx.d";
        /// <summary>Approximate Sine.</summary>
        public const string fsin_approx = "llvm.nvvm.sin.approx.f";
        /// <summary>Approximate Cosine.</summary>
        public const string fcos_approx = "llvm.nvvm.cos.approx.f";
        /// <summary>Square root single.</summary>
        public const string fsqrt = "llvm.nvvm.sqrt.rn.f";
        /// <summary>Square root double.</summary>
        public const string dsqrt = "llvm.nvvm.sqrt.rn.d";
        /// <summary>Reciprocal square root single.</summary>
        public const string frsqrt = "llvm.nvvm.rsqrt.approx.f";
        /// <summary>Reciprocal square root double.</summary>
        public const string drsqrt = "llvm.nvvm.rsqrt.approx.d";
        /// <summary>Single atomic Add.</summary>
        public const string fatomicadd = "llvm.nvvm.atomic.load.add.f32.p0f32";
        /// <summary>Atomic Add.</summary>
        public const string atomicadd = "llvm.nvvm.atomic.add.gen.i.sys.i32.p0i32";
        /// <summary>Atomic Subtract: NVVM has no subtract intrinsic, so this is the add, called with the negated operand.</summary>
        public const string atomicsub = atomicadd;              
        /// <summary>Double atomic Add.</summary>
        public const string datomicadd = "datomicadd";
        /// <summary>
        /// No NVVM intrinsic backs these atomics. An f or d prefix marks the single or double form,
        /// and no prefix marks the integer form, matching the notes on the intrinsics above.
        /// </summary>
        public const string fatomicmul = "fatomicmul";
        public const string fatomicdiv = "fatomicdiv";
        public const string fatomicpow = "fatomicpow";
        public const string fatomicmin = "fatomicmin";
        public const string fatomicmax = "fatomicmax";
        public const string datomicmul = "datomicmul";
        public const string datomicdiv = "datomicdiv";
        public const string datomicpow = "datomicpow";
        public const string datomicmin = "datomicmin";
        public const string datomicmax = "datomicmax";
        /// <summary>
        /// The integer forms of mul, div, pow, min and max mirror the f and d sets above.
        /// </summary>
        public const string atomicmul = "atomicmul";
        public const string atomicdiv = "atomicdiv";
        public const string atomicpow = "atomicpow";
        public const string atomicmin = "atomicmin";
        public const string atomicmax = "atomicmax";
        /// <summary>
        /// The bitwise atomics and, or and xor exist only in integer form.
        /// </summary>
        public const string atomicand = "atomicand";
        public const string atomicor = "atomicor";
        public const string atomicxor = "atomicxor";

        //
        // Old instrinsic operations
        //
        public const string fmulrz = "llvm.nvvm.mul.rz.f";
        /// <summary>
        /// The rz and rn parts select the PTX rounding modes round-toward-zero and
        /// round-to-nearest.
        /// </summary>
        public const string faddrn = "llvm.nvvm.add.rn.f";

        //
        // NVVM address space conversion for arguments in global memory (GPU device)
        //

        // specific #address space to generic address
        public const string gen_to_globali =    "llvm.nvvm.ptr.gen.to.global.p1i8.p0i8" ;
        /// <summary>
        /// Shared variants use address space 3 (CUDA_Shared), where global variants use 1
        /// (CUDA_Global).
        /// </summary>
        public const string gen_to_sharedi =    "llvm.nvvm.ptr.gen.to.shared.p3i8.p0i8" ;

        // generic address to specific #address space
        public const string global_to_geni =    "llvm.nvvm.ptr.global.to.gen.p0i8.p1i8" ;
        /// <summary>
        /// These reverse the direction, so their results are p0, generic, pointers.
        /// </summary>
        public const string shared_to_geni =    "llvm.nvvm.ptr.shared.to.gen.p0i8.p3i8" ;

        /// <summary>
        /// In each mangled name the first pointer type is the result and the second the operand.
        /// For example, gen_to_globalf yields p1f32, a float pointer in address space 1, from p0f32
        /// in space 0. The i8, f32 and f64 endings pick byte, float and double elements.
        /// </summary>
        public const string gen_to_globalf =    "llvm.nvvm.ptr.gen.to.global.p1f32.p0f32" ;
        public const string gen_to_sharedf =    "llvm.nvvm.ptr.gen.to.shared.p3f32.p0f32" ;
	           
        /// <summary>
        /// The float set repeats the byte set with f32 elements.
        /// </summary>
        public const string global_to_genf =    "llvm.nvvm.ptr.global.to.gen.p0f32.p1f32" ;
        public const string shared_to_genf =    "llvm.nvvm.ptr.shared.to.gen.p0f32.p3f32" ;

        /// <summary>
        /// The double set repeats it with f64 elements.
        /// </summary>
        public const string gen_to_globald =    "llvm.nvvm.ptr.gen.to.global.p1f64.p0f64" ;
        public const string gen_to_sharedd =    "llvm.nvvm.ptr.gen.to.shared.p3f64.p0f64" ;
	           
        public const string global_to_gend =    "llvm.nvvm.ptr.global.to.gen.p0f64.p1f64" ; 
        public const string shared_to_gend =    "llvm.nvvm.ptr.shared.to.gen.p0f64.p3f64" ;

        /// <summary>
        /// Block-wide barrier, the NVVM form of CUDA's __syncthreads.
        /// </summary>
        public const string barrier0 =    "llvm.nvvm.barrier0";



        // Mathematical functions
        public const string atan2f =    "nvptx_atan2f" ;
        /// <summary>
        /// Math helpers use the nvptx_ prefix with an f or d suffix for float or double. The
        /// inverse trig and hyperbolic functions exist only in float form here.
        /// </summary>
        public const string atanf =     "nvptx_atanf" ;
        public const string asinf =     "nvptx_asinf" ;
        public const string acosf =     "nvptx_acosf" ;
        public const string asinhf =    "nvptx_asinhf" ;
        public const string acoshf =    "nvptx_acoshf" ;
        public const string atanhf =    "nvptx_atanhf" ;
        public const string erff =      "nvptx_erff" ;
        /// <summary>
        /// The erf, erfinv, erfc and erfcinv families each have both float and double forms.
        /// </summary>
        public const string erfd =      "nvptx_erfd" ;
        public const string erfinvf =   "nvptx_erfinvf" ;
        public const string erfinvd =   "nvptx_erfinvd" ;
        public const string erfcf =     "nvptx_erfcf" ;
        public const string erfcd =     "nvptx_erfcd" ;
        public const string erfcinvf =  "nvptx_erfcinvf" ;
        public const string erfcinvd =  "nvptx_erfcinvd" ;
        public const string lgammaf =   "nvptx_lgammaf" ;
        public const string lgammad =   "nvptx_lgammad" ;
        /// <summary>
        /// The gamma functions come as lgamma and tgamma, each in float and double.
        /// </summary>
        public const string tgammaf =   "nvptx_tgammaf";
        public const string tgammad =   "nvptx_tgammad";

    }
}
