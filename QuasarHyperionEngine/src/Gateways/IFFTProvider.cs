using Quasar.Computations;
using Quasar.HyperionEngine.DataStructures;

namespace Quasar.HyperionEngine.Interfaces
{
    /// <summary>
    /// Fast Fourier transforms on the matrices of one device (or, for the FFT gateway, of the
    /// device the load balancer picks). A device offers its provider through
    /// <see cref="DeviceProperties.SupportsFFTAccelerator"/>.
    /// </summary>
    public interface IFFTProvider
    {
        /// <summary>
        /// Platforms whose units this provider serves.
        /// </summary>
        PlatformTargets Targets { get; }

        /// <summary>
        /// Complex-to-complex transforms of x into y; dir is the direction of the transform
        /// (-1 forward, +1 backward, as in FFTW).
        /// </summary>
        void fft1(HyComplexMatrix x, HyComplexMatrix y, int dir);
        void fft2(HyComplexMatrix x, HyComplexMatrix y, int dir);
        void fft3(HyComplexMatrix x, HyComplexMatrix y, int dir);

        /// <summary>
        /// Forward real-to-complex transforms of x into y.
        /// </summary>
        void fft1(HyMatrix x, HyComplexMatrix y);
        void fft2(HyMatrix x, HyComplexMatrix y);
        void fft3(HyMatrix x, HyComplexMatrix y);

        /// <summary>
        /// Backward complex-to-real transforms of x into y.
        /// </summary>
        void ifft1(HyComplexMatrix x, HyMatrix y);
        void ifft2(HyComplexMatrix x, HyMatrix y);
        void ifft3(HyComplexMatrix x, HyMatrix y);
    }
}
