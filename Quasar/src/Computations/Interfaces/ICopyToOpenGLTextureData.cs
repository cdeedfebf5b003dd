using System;

namespace Quasar.Computations.Interfaces
{
    /// <summary>
    /// State that a matrix keeps between copies of its data into the same OpenGL pixel buffer
    /// (Matrix.CopyToOpenGLTexture), e.g. the CUDA registration of the buffer. The caller holds
    /// it across frames and disposes it when the buffer goes away.
    /// </summary>
    public interface ICopyToOpenGLTextureData : IDisposable
    {
    }
}
