/*
 * Defines NDDims, a shape key whose equality and hash follow its dimension array, plus enums
 * naming convolution functions, batch normalization modes and per-direction convolution
 * algorithms.
 */
using System;
using System.Linq;

namespace Quasar.DNN
{
    public struct NDDims
    {
        public readonly int[] dims;

        /// <summary>
        /// XOR of every dimension, fixed at construction; an empty array gives 0.
        /// </summary>
        private readonly int hashcode;

        public NDDims(int[] dims)
        {
            this.dims = dims;
            hashcode = 0;
            // XOR ignores order, so dims {2,3} and {3,2} both hash to 1 and only Equals tells them
            // apart.
            foreach (var v in dims)
                hashcode ^= v;
        }

        public override int GetHashCode()
        {
            return hashcode;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is NDDims))
                return false;
            NDDims o = (NDDims)obj;
            // Compares element by element, so separate arrays with the same values are equal.
            return o.dims.Length == dims.Length
                && Enumerable.SequenceEqual(o.dims, dims);
        }
    }

    public enum DNNConvolutionFunctions
    {
         Forward,
         BackwardFilter,
         BackwardData
    }

    public enum DNNBatchNormalizationModes
    {
        PerActivation = 0,
        Spatial = 1,
        SpatialPersistent = 2
    }

    public enum DNNConvolutionForwardAlgorithm
    {
        /// <summary>
        /// Auto is -1, outside the numbered algorithm values.
        /// </summary>
        Auto = -1,
        ImplicitGEMM = 0,
        ImplicitPrecompGEMM = 1,
        GEMM = 2,
        FFT = 4,
        FFTWithTiling = 5,
        Winograd = 6
    }

    public enum DNNConvolutionBackwardFilterAlgorithm
    {
        Auto = -1,
        Algo0 = 0,
        Algo1 = 1,
        AlgoFFT = 2
    }

    public enum DNNConvolutionBackwardDataAlgorithm
    {
        Auto = -1,
        Algo0 = 0,
        Algo1 = 1,
        AlgoFFT = 2,
        Winograd = 3
    }
}
