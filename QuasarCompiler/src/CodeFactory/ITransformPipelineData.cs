/*
 * Result state of a transform pipeline, queried overall or per transform code.
 */
namespace Quasar.Compiler.CodeFactory
{
    public interface ITransformPipelineData
    {
        void Invalidate();
        bool Success { get; }
        bool GetResult(string transformCode);
    }
}
