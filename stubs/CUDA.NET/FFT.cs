// Stand-in for CUDA.NET's cuFFT binding (GASS.CUDA.FFT, GASS.CUDA.FFT.Types): no CUDA device on this machine.
// Creating the cuFFT wrapper fails with a CUDAException carrying CUResult.ErrorNoDevice; so does every call.
using System;
using GASS.CUDA.FFT.Types;
using GASS.CUDA.Types;

namespace GASS.CUDA.FFT.Types
{
	/// <summary>A cuFFT plan handle (cufftHandle).</summary>
	public struct cufftHandle { public uint Handle; }
}

namespace GASS.CUDA.FFT
{
	/// <summary>Transform types (cufftType).</summary>
	public enum CUFFTType { R2C = 0x2a, C2R = 0x2c, C2C = 0x29, D2Z = 0x6a, Z2D = 0x6c, Z2Z = 0x69 }

	/// <summary>Transform directions (CUFFT_FORWARD, CUFFT_INVERSE).</summary>
	public enum CUFFTDirection { Forward = -1, Inverse = 1 }

	/// <summary>cuFFT result codes (cufftResult).</summary>
	public enum CUFFTResult
	{
		Success = 0, InvalidPlan = 1, AllocFailed = 2, InvalidType = 3, InvalidValue = 4,
		InternalError = 5, ExecFailed = 6, SetupFailed = 7, InvalidSize = 8,
	}

	/// <summary>A failed cuFFT call, with its result code.</summary>
	public class CUFFTException : Exception
	{
		public CUFFTException(CUFFTResult error) : base("cuFFT error: " + error) { CUFFTError = error; }

		public CUFFTResult CUFFTError { get; private set; }
	}

	/// <summary>The cuFFT wrapper of one CUDA context.</summary>
	public class CUFFT
	{
		/// <summary>Binds cuFFT to a CUDA context: fails, no device.</summary>
		public CUFFT(CUDA cuda) { throw CUDA.NoDevice(); }

		public cufftHandle Plan1D(int nx, CUFFTType type, int batch) { throw CUDA.NoDevice(); }
		public cufftHandle Plan2D(int nx, int ny, CUFFTType type) { throw CUDA.NoDevice(); }
		public cufftHandle Plan3D(int nx, int ny, int nz, CUFFTType type) { throw CUDA.NoDevice(); }
		public cufftHandle PlanMany(int rank, int[] n, int[] inembed, int istride, int idist, int[] onembed, int ostride, int odist, CUFFTType type, int batch) { throw CUDA.NoDevice(); }
		public void SetStream(cufftHandle plan, CUstream stream) { throw CUDA.NoDevice(); }
		public void Destroy(cufftHandle plan) { throw CUDA.NoDevice(); }
		public void ExecuteComplexToComplex(cufftHandle plan, CUdeviceptr input, CUdeviceptr output, CUFFTDirection direction, bool doublePrecision) { throw CUDA.NoDevice(); }
		public void ExecuteRealToComplex(cufftHandle plan, CUdeviceptr input, CUdeviceptr output, bool doublePrecision) { throw CUDA.NoDevice(); }
		public void ExecuteComplexToReal(cufftHandle plan, CUdeviceptr input, CUdeviceptr output, bool doublePrecision) { throw CUDA.NoDevice(); }
	}
}
