using System;
using System.ComponentModel;
using Quasar.Computations.Math;

namespace Quasar.Computations.CPU
{
    public sealed partial class CpuEngine
    {
        /// <summary>
        /// Reads which dims fftn transforms: void means all dims, a scalar one valid 0-based dim,
        /// a matrix valid dims in strictly consecutive increasing order (e.g. [1,2,3]). Anything
        /// else gives false.
        /// </summary>
        private static bool ParseFFTnDims(QValue dims, QValue x, out int[] idims)
        {
            idims = null;
            int ndims = CoreLibrary.ndims(x).ToInt();

            switch (dims.type)
            {
                case QValue.Types.QVT_SCALAR:
                    idims = new int[] { dims.ToInt() };
                    return idims[0] >= 0 && idims[0] < ndims;
                case QValue.Types.QVT_VOID:
                    idims = new int[ndims];
                    for (int i = 0; i < ndims; i++)
                        idims[i] = i;
                    return ndims > 0;
                case QValue.Types.QVT_MATRIX:
                    idims = CoreUtils.Cast<int>(((Matrix)dims).raw);
                    if (idims.Length == 0)
                        return false;
                    for (int i = 0; i < idims.Length; i++)
                    {
                        if (idims[i] < 0 || idims[i] >= ndims)
                            return false;
                        if (i > 0 && idims[i] != idims[i - 1] + 1)
                            return false;
                    }
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Core N-D Fourier transformation routine: the DFT of args[0] along the dims given by
        /// args[1] (all dims when omitted), all of them in one FFTW plan per leading index.
        /// </summary>
        /// <param name="dir">fftw_direction.Forward for FFT, fftw_direction.Backward for IFFT</param>
        /// <param name="args">x, and optionally the dimensions to transform</param>
        /// <returns>a complex-valued matrix containing the Fourier transform of x</returns>
        private QValue fftn(fftw_direction dir, QValue[] args)
        {
            string name = dir == fftw_direction.Forward ? "fftn" : "ifftn";
            if (args.Length != 1 && args.Length != 2)
                throw new ArgumentException(String.Format("{0} - one or two parameters expected.", name));

            QValue x = args[0];
            if (x.type == QValue.Types.QVT_SCALAR || x.type == QValue.Types.QVT_COMPLEXSCALAR)
                return x; // noop

            int[] idims;
            if (!ParseFFTnDims(args.Length > 1 ? args[1] : QValue.Empty, x, out idims))
                throw new ArgumentException(String.Format("{0} - second parameter is invalid.", name));

            switch (x.type)
            {
                case QValue.Types.QVT_MATRIX:
                    {
                        // The transform runs complex to complex, so a real input is made complex.
                        QValue cx = CoreLibrary.complex(x);
                        try
                        {
                            return fftn(dir, (ComplexMatrix)cx.value, idims);
                        }
                        finally
                        {
                            CoreLibrary.Release(cx);
                        }
                    }
                case QValue.Types.QVT_COMPLEXMATRIX:
                    return fftn(dir, (ComplexMatrix)x.value, idims);
                default:
                    throw new NotSupportedException();
            }
        }

        private QValue fftn(fftw_direction dir, ComplexMatrix xmat, int[] idims)
        {
            ComplexMatrix x_out = new ComplexMatrix(ComplexFltType, xmat.dims);
            fft.fftn(xmat, ref x_out, idims[0], idims[idims.Length - 1], dir);
            return x_out;
        }

        [ReturnValue(typeof(CpuEngine), "irealfft_typeinference")]
        [Category("Mathematics")]
        [Description(@"Function: irealfftn

Computes the real part of an N-D inverse Discrete Fourier Transform (DFT) of x.

:function y = irealfftn(x, d=[])

Parameters:
x - a real-valued or complex-valued input matrix.
d - a vector of length N containing the dimensions to be transformed

Returns:
y - a real-valued output matrix

See also: 
  <ifftn>, <fftn>
")]
        public QValue irealfftn(QValue[] args)
        {
            QValue y = fftn(fftw_direction.Backward, args);
            if (y.type != QValue.Types.QVT_COMPLEXMATRIX)
                return y;
            try
            {
                return ((ComplexMatrix)y.value).RealPart();
            }
            finally
            {
                CoreLibrary.Release(y);
            }
        }
    }
}
