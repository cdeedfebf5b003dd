namespace Quasar.Compiler.FunctionTransforms
{
    public partial class AutoKernelGeneratorTransform : FunctionTransformBase
    {
    }
}
