/*
 * Sub-targets a generic backend may aim at, or NA.
 */
namespace Quasar.Compiler.Backends.LLVM
{
    public enum GenericCSubTargets
    {
        NA,
        OpenCL,
        WebCL,
        WebGL
    }
}
