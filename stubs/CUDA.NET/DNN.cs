// Stand-in for CUDA.NET's cuDNN binding (GASS.CUDA.DNN): no CUDA device and no cuDNN on this machine.
// Creating a cuDNN handle or descriptor fails with a CUDAException carrying CUResult.ErrorNoDevice; so does
// every call. The version read answers 0.0 (not installed).
using System;
using GASS.CUDA.Types;
using GASS.Types;

namespace GASS.CUDA.DNN
{
	/// <summary>Tensor element types (cudnnDataType_t).</summary>
	public enum cudnnDataType { Float = 0, Double = 1, Half = 2, Int8 = 3, Int32 = 4, UInt8 = 6 }

	/// <summary>Tensor layouts (cudnnTensorFormat_t).</summary>
	public enum cudnnTensorFormat { NCHW = 0, NHWC = 1 }

	/// <summary>Softmax algorithms (cudnnSoftmaxAlgorithm_t).</summary>
	public enum cudnnSoftmaxAlgorithm { Fast = 0, Accurate = 1, Log = 2 }

	/// <summary>Softmax modes (cudnnSoftmaxMode_t).</summary>
	public enum cudnnSoftmaxMode { Instance = 0, Channel = 1 }

	/// <summary>Backward-data convolution algorithms (cudnnConvolutionBwdDataAlgo_t).</summary>
	public enum cudnnConvolutionBwdDataAlgo { Algo0 = 0, Algo1 = 1, FFT = 2 }

	/// <summary>Backward-filter convolution algorithms (cudnnConvolutionBwdFilterAlgo_t).</summary>
	public enum cudnnConvolutionBwdFilterAlgo { Algo0 = 0, Algo1 = 1, FFT = 2 }

	/// <summary>Convolution modes (cudnnConvolutionMode_t).</summary>
	public enum cudnnConvolutionMode { Convolution = 0, CrossCorrelation = 1 }

	/// <summary>Backward-data algorithm preferences (cudnnConvolutionBwdDataPreference_t).</summary>
	public enum cudnnConvolutionBwdDataPreference { NoWorkspace = 0, PreferFastest = 1, SpecifyWorkspaceLimit = 2 }

	/// <summary>Backward-filter algorithm preferences (cudnnConvolutionBwdFilterPreference_t).</summary>
	public enum cudnnConvolutionBwdFilterPreference { NoWorkspace = 0, PreferFastest = 1, SpecifyWorkspaceLimit = 2 }

	/// <summary>Pooling modes (cudnnPoolingMode_t).</summary>
	public enum cudnnPoolingMode { Max = 0, AverageCountIncludePadding = 1, AverageCountExcludePadding = 2, MaxDeterministic = 3 }

	/// <summary>NaN propagation (cudnnNanPropagation_t).</summary>
	public enum cudnnNanPropagation { NotPropagateNan = 0, PropagateNan = 1 }

	/// <summary>Activation functions (cudnnActivationMode_t).</summary>
	public enum cudnnActivationMode { Sigmoid = 0, Relu = 1, Tanh = 2, ClippedRelu = 3, Elu = 4, Identity = 5 }

	/// <summary>cuDNN status codes (cudnnStatus_t).</summary>
	public enum cudnnStatus { Success = 0 }

	/// <summary>Native tensor descriptor handle.</summary>
	public struct cudnnTensorDescriptor { public IntPtr Pointer; }

	/// <summary>Native pooling descriptor handle.</summary>
	public struct cudnnPoolingDescriptor { public IntPtr Pointer; }

	/// <summary>A tensor descriptor (cudnnCreateTensorDescriptor).</summary>
	public class TensorDescriptor : IDisposable
	{
		public TensorDescriptor() { throw CUDA.NoDevice(); }

		public cudnnTensorDescriptor Desc { get; private set; }
		public void SetTensor4dDescriptor(cudnnTensorFormat format, cudnnDataType dataType, int n, int c, int h, int w) { throw CUDA.NoDevice(); }
		public void SetTensorNdDescriptor(cudnnDataType dataType, int nbDims, int[] dimA, int[] strideA) { throw CUDA.NoDevice(); }
		public void Dispose() { }
	}

	/// <summary>A filter descriptor (cudnnCreateFilterDescriptor).</summary>
	public class FilterDescriptor : IDisposable
	{
		public FilterDescriptor() { throw CUDA.NoDevice(); }

		public void SetFilter4dDescriptor(cudnnDataType dataType, cudnnTensorFormat format, int k, int c, int h, int w) { throw CUDA.NoDevice(); }
		public void SetFilterNdDescriptor(cudnnDataType dataType, cudnnTensorFormat format, int nbDims, int[] filterDimA) { throw CUDA.NoDevice(); }
		public void Dispose() { }
	}

	/// <summary>A convolution descriptor (cudnnCreateConvolutionDescriptor).</summary>
	public class ConvolutionDescriptor : IDisposable
	{
		public ConvolutionDescriptor() { throw CUDA.NoDevice(); }

		public void SetConvolution2dDescriptor(int padH, int padW, int u, int v, int dilationH, int dilationW, cudnnConvolutionMode mode, cudnnDataType computeType) { throw CUDA.NoDevice(); }
		public void SetConvolutionNdDescriptor(int arrayLength, int[] padA, int[] filterStrideA, int[] dilationA, cudnnConvolutionMode mode, cudnnDataType computeType) { throw CUDA.NoDevice(); }

		public void Dispose() { }
	}

	/// <summary>A pooling descriptor (cudnnCreatePoolingDescriptor).</summary>
	public class PoolingDescriptor : IDisposable
	{
		public PoolingDescriptor() { throw CUDA.NoDevice(); }

		public cudnnPoolingDescriptor Desc { get; private set; }
		public void SetPooling2dDescriptor(cudnnPoolingMode mode, cudnnNanPropagation maxpoolingNanOpt, int windowHeight, int windowWidth, int verticalPadding, int horizontalPadding, int verticalStride, int horizontalStride) { throw CUDA.NoDevice(); }
		public void SetPoolingNdDescriptor(cudnnPoolingMode mode, cudnnNanPropagation maxpoolingNanOpt, int nbDims, int[] windowDimA, int[] paddingA, int[] strideA) { throw CUDA.NoDevice(); }
		public void Dispose() { }
	}

	/// <summary>An activation descriptor (cudnnCreateActivationDescriptor).</summary>
	public class ActivationDescriptor : IDisposable
	{
		public ActivationDescriptor() { throw CUDA.NoDevice(); }

		public void SetActivationDescriptor(cudnnActivationMode mode, cudnnNanPropagation reluNanOpt, double coef) { throw CUDA.NoDevice(); }

		public void Dispose() { }
	}

	/// <summary>A cuDNN library handle bound to the current context (cudnnCreate).</summary>
	public class CudaDNNContext : IDisposable
	{
		public CudaDNNContext() { throw CUDA.NoDevice(); }

		public void Dispose() { }
		public void SetStream(CUstream stream) { throw CUDA.NoDevice(); }

		public cudnnConvolutionBwdDataAlgo GetConvolutionBackwardDataAlgorithm(FilterDescriptor wDesc, TensorDescriptor dyDesc, ConvolutionDescriptor convDesc, TensorDescriptor dxDesc, cudnnConvolutionBwdDataPreference preference, SizeT memoryLimitInBytes) { throw CUDA.NoDevice(); }
		public SizeT GetConvolutionBackwardDataWorkspaceSize(FilterDescriptor wDesc, TensorDescriptor dyDesc, ConvolutionDescriptor convDesc, TensorDescriptor dxDesc, cudnnConvolutionBwdDataAlgo algo) { throw CUDA.NoDevice(); }
		public cudnnConvolutionBwdFilterAlgo GetConvolutionBackwardFilterAlgorithm(TensorDescriptor xDesc, TensorDescriptor dyDesc, ConvolutionDescriptor convDesc, FilterDescriptor dwDesc, cudnnConvolutionBwdFilterPreference preference, SizeT memoryLimitInBytes) { throw CUDA.NoDevice(); }
		public SizeT GetConvolutionBackwardFilterWorkspaceSize(TensorDescriptor xDesc, TensorDescriptor dyDesc, ConvolutionDescriptor convDesc, FilterDescriptor dwDesc, cudnnConvolutionBwdFilterAlgo algo) { throw CUDA.NoDevice(); }

		public void ConvolutionBackwardData<T>(T alpha, FilterDescriptor wDesc, CudaDeviceVariable<T> w, TensorDescriptor dyDesc, CudaDeviceVariable<T> dy, ConvolutionDescriptor convDesc, cudnnConvolutionBwdDataAlgo algo, CudaDeviceVariable<byte> workSpace, T beta, TensorDescriptor dxDesc, CudaDeviceVariable<T> dx) where T : struct { throw CUDA.NoDevice(); }
		public void ConvolutionBackwardFilter<T>(T alpha, TensorDescriptor xDesc, CudaDeviceVariable<T> x, TensorDescriptor dyDesc, CudaDeviceVariable<T> dy, ConvolutionDescriptor convDesc, cudnnConvolutionBwdFilterAlgo algo, CudaDeviceVariable<byte> workSpace, T beta, FilterDescriptor dwDesc, CudaDeviceVariable<T> dw) where T : struct { throw CUDA.NoDevice(); }
		public void ConvolutionBackwardBias<T>(T alpha, TensorDescriptor dyDesc, CudaDeviceVariable<T> dy, T beta, TensorDescriptor dbDesc, CudaDeviceVariable<T> db) where T : struct { throw CUDA.NoDevice(); }
		public void SoftmaxForward<T>(cudnnSoftmaxAlgorithm algo, cudnnSoftmaxMode mode, T alpha, TensorDescriptor xDesc, CudaDeviceVariable<T> x, T beta, TensorDescriptor yDesc, CudaDeviceVariable<T> y) where T : struct { throw CUDA.NoDevice(); }
		public void SoftmaxBackward<T>(cudnnSoftmaxAlgorithm algo, cudnnSoftmaxMode mode, T alpha, TensorDescriptor yDesc, CudaDeviceVariable<T> y, TensorDescriptor dyDesc, CudaDeviceVariable<T> dy, T beta, TensorDescriptor dxDesc, CudaDeviceVariable<T> dx) where T : struct { throw CUDA.NoDevice(); }
		public void PoolingForward<T>(PoolingDescriptor poolDesc, T alpha, TensorDescriptor xDesc, CudaDeviceVariable<T> x, T beta, TensorDescriptor yDesc, CudaDeviceVariable<T> y) where T : struct { throw CUDA.NoDevice(); }
		public void PoolingBackward<T>(PoolingDescriptor poolDesc, T alpha, TensorDescriptor yDesc, CudaDeviceVariable<T> y, TensorDescriptor dyDesc, CudaDeviceVariable<T> dy, TensorDescriptor xDesc, CudaDeviceVariable<T> x, T beta, TensorDescriptor dxDesc, CudaDeviceVariable<T> dx) where T : struct { throw CUDA.NoDevice(); }
		public void ActivationForward<T>(ActivationDescriptor activDesc, T alpha, TensorDescriptor xDesc, CudaDeviceVariable<T> x, T beta, TensorDescriptor yDesc, CudaDeviceVariable<T> y) where T : struct { throw CUDA.NoDevice(); }
		public void ActivationBackward<T>(ActivationDescriptor activDesc, T alpha, TensorDescriptor yDesc, CudaDeviceVariable<T> y, TensorDescriptor dyDesc, CudaDeviceVariable<T> dy, TensorDescriptor xDesc, CudaDeviceVariable<T> x, T beta, TensorDescriptor dxDesc, CudaDeviceVariable<T> dx) where T : struct { throw CUDA.NoDevice(); }
	}

	/// <summary>The raw cuDNN API.</summary>
	public static class CudaDNNNativeMethods
	{
		/// <summary>cuDNN version: 0.0, not installed.</summary>
		public static Version cudnnGetVersion() { return new Version(0, 0); }

		public static cudnnStatus cudnnGetPooling2dForwardOutputDim(cudnnPoolingDescriptor poolDesc, cudnnTensorDescriptor inputDesc, ref int n, ref int c, ref int h, ref int w) { throw CUDA.NoDevice(); }
		public static cudnnStatus cudnnGetPoolingNdForwardOutputDim(cudnnPoolingDescriptor poolDesc, cudnnTensorDescriptor inputDesc, int nbDims, int[] outDimA) { throw CUDA.NoDevice(); }
	}
}
