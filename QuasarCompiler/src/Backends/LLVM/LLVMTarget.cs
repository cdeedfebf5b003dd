/*
 * Hardware and API combinations the LLVM backend can target.
 */
namespace Quasar.Compiler.Backends.LLVM
{
    public enum LLVMTarget
    {
        CPU,
        NVidia_CUDA,
        Generic_OpenCL,
        NVidia_OpenCL,
    }
}
