/*
 * Declares plain enums for kernel argument kinds, access kinds and windowing types.
 */
namespace Quasar.Compiler.KernelTransforms.CodeAttributes
{
    public enum KernelArgTypes
    {
        In, InOut, Out
    }

    public enum KernelArgAccessTypes
    {
        Pointwise, Localwindow, Randomaccess, Shared
    }

    public enum WindowingTypes
    {
        Scalar, Vector
    }
}
