/*
 * LLVM calling-convention IDs, target-independent below 64 and target-specific from FirstTargetCC
 * upward.
 */
namespace Quasar.Compiler.Backends.LLVM
{
    public enum LLVMCallingConv : uint
    {
        C = 0,
        Fast = 8,
        Cold = 9,
        GHC = 10,
        HiPE = 11,

        FirstTargetCC = 64,

        /// <summary>
        /// X86_StdCall shares the value 64 with FirstTargetCC, so both names give the same number.
        /// </summary>
        X86_StdCall = 64,
        X86_FastCall = 65,
        ARM_APCS = 66,
        ARM_AAPCS = 67,
        ARM_AAPCS_VFP = 68,
        MSP430_INTR = 69,
        X86_ThisCall = 70,
        PTX_Kernel = 71,
        PTX_Device = 72,
        MBLAZE_INTR = 73,
        MBLAZE_SVOL = 74,
        SPIR_FUNC = 75,
        SPIR_KERNEL = 76,
        Intel_OCL_BI = 77,
    }
}
