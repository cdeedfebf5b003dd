/*
 * Numeric LLVM address spaces for pointers, including CUDA global, shared, constant and parameter.
 */
namespace Quasar.Compiler.Backends.LLVM
{
    public enum AddressSpace : uint
    {
        Default = 999,
        Generic = 0,
        CUDA_Global = 1,
        CUDA_Shared = 3,
        CUDA_Constant = 4,
        CUDA_Param = 101,
        Local = 2,
    }
}
