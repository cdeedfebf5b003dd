// Stand-in for CUDA.NET's cuBLAS and cuSOLVER bindings (GASS.CUDA.BLAS, GASS.CUDA.Solve): no CUDA device on
// this machine. Creating a cuBLAS or cuSOLVER handle fails with a CUDAException carrying
// CUResult.ErrorNoDevice; so does every library call.
using System;
using GASS.CUDA.Types;

namespace GASS.CUDA.BLAS
{
	/// <summary>Transpose operation of a matrix argument (cublasOperation_t).</summary>
	public enum Operation { NonTranspose = 0, Transpose = 1, ConjugateTranspose = 2 }

	/// <summary>Which triangle of a matrix is used (cublasFillMode_t).</summary>
	public enum FillMode { Lower = 0, Upper = 1 }

	/// <summary>Whether the diagonal is unity (cublasDiagType_t: NON_UNIT, UNIT).</summary>
	public enum DiagType { NonUnity = 0, Unity = 1 }

	/// <summary>Side of a matrix operand (cublasSideMode_t).</summary>
	public enum SideMode { Left = 0 }

	/// <summary>Where scalar arguments live (cublasPointerMode_t).</summary>
	public enum PointerMode { Host = 0 }

	/// <summary>Whether atomics may be used (cublasAtomicsMode_t).</summary>
	public enum AtomicsMode { Allowed = 1 }

	/// <summary>cuBLAS result codes (cublasStatus_t).</summary>
	public enum CublasStatus
	{
		Success = 0,
	}

	/// <summary>A cuBLAS handle (cublasHandle_t).</summary>
	public struct CudaBlasHandle { public IntPtr Pointer; }

	/// <summary>A failed cuBLAS call, with its status.</summary>
	public class CudaBlasException : Exception
	{
		public CudaBlasException(CublasStatus status) : base("cuBLAS error: " + status) { Status = status; }

		public CublasStatus Status { get; private set; }
	}

	/// <summary>A cuBLAS library handle bound to the current context.</summary>
	public class CudaBlas : IDisposable
	{
		/// <summary>Creates the handle (cublasCreate): fails, no device.</summary>
		public CudaBlas(PointerMode pointerMode, AtomicsMode atomicsMode) { throw CUDA.NoDevice(); }

		public CudaBlasHandle CublasHandle { get { throw CUDA.NoDevice(); } }
		public CUstream Stream { get { throw CUDA.NoDevice(); } set { throw CUDA.NoDevice(); } }
		public Version GetVersion() { throw CUDA.NoDevice(); }
		public void Dispose() { }
	}

	/// <summary>The raw cuBLAS API.</summary>
	public static class CudaBlasNativeMethods
	{
		public static CublasStatus cublasSgeam(CudaBlasHandle handle, Operation transa, Operation transb, int m, int n, ref float alpha, CUdeviceptr A, int lda, ref float beta, CUdeviceptr B, int ldb, CUdeviceptr C, int ldc) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasSgemm_v2(CudaBlasHandle handle, Operation transa, Operation transb, int m, int n, int k, ref float alpha, CUdeviceptr A, int lda, CUdeviceptr B, int ldb, ref float beta, CUdeviceptr C, int ldc) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasSgemmBatched(CudaBlasHandle handle, Operation transa, Operation transb, int m, int n, int k, ref float alpha, CUdeviceptr Aarray, int lda, CUdeviceptr Barray, int ldb, ref float beta, CUdeviceptr Carray, int ldc, int batchCount) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasSgemv_v2(CudaBlasHandle handle, Operation trans, int m, int n, ref float alpha, CUdeviceptr A, int lda, CUdeviceptr x, int incx, ref float beta, CUdeviceptr y, int incy) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasSgetrfBatched(CudaBlasHandle handle, int n, CUdeviceptr Aarray, int lda, CUdeviceptr PivotArray, CUdeviceptr infoArray, int batchSize) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasSgetriBatched(CudaBlasHandle handle, int n, CUdeviceptr Aarray, int lda, CUdeviceptr PivotArray, CUdeviceptr Carray, int ldc, CUdeviceptr infoArray, int batchSize) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasSgetrsBatched(CudaBlasHandle handle, Operation trans, int n, int nrhs, CUdeviceptr Aarray, int lda, CUdeviceptr devIpiv, CUdeviceptr Barray, int ldb, out int info, int batchSize) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasSmatinvBatched(CudaBlasHandle handle, int n, CUdeviceptr A, int lda, CUdeviceptr Ainv, int lda_inv, CUdeviceptr info, int batchSize) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasSscal_v2(CudaBlasHandle handle, int n, ref float alpha, CUdeviceptr x, int incx) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasStrsv_v2(CudaBlasHandle handle, FillMode uplo, Operation trans, DiagType diag, int n, CUdeviceptr A, int lda, CUdeviceptr x, int incx) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasSaxpy_v2(CudaBlasHandle handle, int n, ref float alpha, CUdeviceptr x, int incx, CUdeviceptr y, int incy) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasDgeam(CudaBlasHandle handle, Operation transa, Operation transb, int m, int n, ref double alpha, CUdeviceptr A, int lda, ref double beta, CUdeviceptr B, int ldb, CUdeviceptr C, int ldc) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasDgemm_v2(CudaBlasHandle handle, Operation transa, Operation transb, int m, int n, int k, ref double alpha, CUdeviceptr A, int lda, CUdeviceptr B, int ldb, ref double beta, CUdeviceptr C, int ldc) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasDgemmBatched(CudaBlasHandle handle, Operation transa, Operation transb, int m, int n, int k, ref double alpha, CUdeviceptr Aarray, int lda, CUdeviceptr Barray, int ldb, ref double beta, CUdeviceptr Carray, int ldc, int batchCount) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasDgemv_v2(CudaBlasHandle handle, Operation trans, int m, int n, ref double alpha, CUdeviceptr A, int lda, CUdeviceptr x, int incx, ref double beta, CUdeviceptr y, int incy) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasDgetrfBatched(CudaBlasHandle handle, int n, CUdeviceptr Aarray, int lda, CUdeviceptr PivotArray, CUdeviceptr infoArray, int batchSize) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasDgetriBatched(CudaBlasHandle handle, int n, CUdeviceptr Aarray, int lda, CUdeviceptr PivotArray, CUdeviceptr Carray, int ldc, CUdeviceptr infoArray, int batchSize) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasDgetrsBatched(CudaBlasHandle handle, Operation trans, int n, int nrhs, CUdeviceptr Aarray, int lda, CUdeviceptr devIpiv, CUdeviceptr Barray, int ldb, out int info, int batchSize) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasDmatinvBatched(CudaBlasHandle handle, int n, CUdeviceptr A, int lda, CUdeviceptr Ainv, int lda_inv, CUdeviceptr info, int batchSize) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasDscal_v2(CudaBlasHandle handle, int n, ref double alpha, CUdeviceptr x, int incx) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasDtrsv_v2(CudaBlasHandle handle, FillMode uplo, Operation trans, DiagType diag, int n, CUdeviceptr A, int lda, CUdeviceptr x, int incx) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasDaxpy_v2(CudaBlasHandle handle, int n, ref double alpha, CUdeviceptr x, int incx, CUdeviceptr y, int incy) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasCgeam(CudaBlasHandle handle, Operation transa, Operation transb, int m, int n, ref cuFloatComplex alpha, CUdeviceptr A, int lda, ref cuFloatComplex beta, CUdeviceptr B, int ldb, CUdeviceptr C, int ldc) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasCgemm_v2(CudaBlasHandle handle, Operation transa, Operation transb, int m, int n, int k, ref cuFloatComplex alpha, CUdeviceptr A, int lda, CUdeviceptr B, int ldb, ref cuFloatComplex beta, CUdeviceptr C, int ldc) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasCgemmBatched(CudaBlasHandle handle, Operation transa, Operation transb, int m, int n, int k, ref cuFloatComplex alpha, CUdeviceptr Aarray, int lda, CUdeviceptr Barray, int ldb, ref cuFloatComplex beta, CUdeviceptr Carray, int ldc, int batchCount) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasCgemmBatched(CudaBlasHandle handle, Operation transa, Operation transb, int m, int n, int k, ref cuFloatComplex alpha, CUdeviceptr A, int lda, long strideA, CUdeviceptr B, int ldb, long strideB, ref cuFloatComplex beta, CUdeviceptr C, int ldc, long strideC, int batchCount) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasZgemmBatched(CudaBlasHandle handle, Operation transa, Operation transb, int m, int n, int k, ref cuDoubleComplex alpha, CUdeviceptr A, int lda, long strideA, CUdeviceptr B, int ldb, long strideB, ref cuDoubleComplex beta, CUdeviceptr C, int ldc, long strideC, int batchCount) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasCgemv_v2(CudaBlasHandle handle, Operation trans, int m, int n, ref cuFloatComplex alpha, CUdeviceptr A, int lda, CUdeviceptr x, int incx, ref cuFloatComplex beta, CUdeviceptr y, int incy) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasCgetrfBatched(CudaBlasHandle handle, int n, CUdeviceptr Aarray, int lda, CUdeviceptr PivotArray, CUdeviceptr infoArray, int batchSize) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasCgetriBatched(CudaBlasHandle handle, int n, CUdeviceptr Aarray, int lda, CUdeviceptr PivotArray, CUdeviceptr Carray, int ldc, CUdeviceptr infoArray, int batchSize) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasCgetrsBatched(CudaBlasHandle handle, Operation trans, int n, int nrhs, CUdeviceptr Aarray, int lda, CUdeviceptr devIpiv, CUdeviceptr Barray, int ldb, out int info, int batchSize) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasCmatinvBatched(CudaBlasHandle handle, int n, CUdeviceptr A, int lda, CUdeviceptr Ainv, int lda_inv, CUdeviceptr info, int batchSize) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasCscal_v2(CudaBlasHandle handle, int n, ref cuFloatComplex alpha, CUdeviceptr x, int incx) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasCtrsv_v2(CudaBlasHandle handle, FillMode uplo, Operation trans, DiagType diag, int n, CUdeviceptr A, int lda, CUdeviceptr x, int incx) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasCaxpy_v2(CudaBlasHandle handle, int n, ref cuFloatComplex alpha, CUdeviceptr x, int incx, CUdeviceptr y, int incy) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasZgeam(CudaBlasHandle handle, Operation transa, Operation transb, int m, int n, ref cuDoubleComplex alpha, CUdeviceptr A, int lda, ref cuDoubleComplex beta, CUdeviceptr B, int ldb, CUdeviceptr C, int ldc) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasZgemm_v2(CudaBlasHandle handle, Operation transa, Operation transb, int m, int n, int k, ref cuDoubleComplex alpha, CUdeviceptr A, int lda, CUdeviceptr B, int ldb, ref cuDoubleComplex beta, CUdeviceptr C, int ldc) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasZgemmBatched(CudaBlasHandle handle, Operation transa, Operation transb, int m, int n, int k, ref cuDoubleComplex alpha, CUdeviceptr Aarray, int lda, CUdeviceptr Barray, int ldb, ref cuDoubleComplex beta, CUdeviceptr Carray, int ldc, int batchCount) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasZgemv_v2(CudaBlasHandle handle, Operation trans, int m, int n, ref cuDoubleComplex alpha, CUdeviceptr A, int lda, CUdeviceptr x, int incx, ref cuDoubleComplex beta, CUdeviceptr y, int incy) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasZgetrfBatched(CudaBlasHandle handle, int n, CUdeviceptr Aarray, int lda, CUdeviceptr PivotArray, CUdeviceptr infoArray, int batchSize) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasZgetriBatched(CudaBlasHandle handle, int n, CUdeviceptr Aarray, int lda, CUdeviceptr PivotArray, CUdeviceptr Carray, int ldc, CUdeviceptr infoArray, int batchSize) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasZgetrsBatched(CudaBlasHandle handle, Operation trans, int n, int nrhs, CUdeviceptr Aarray, int lda, CUdeviceptr devIpiv, CUdeviceptr Barray, int ldb, out int info, int batchSize) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasZmatinvBatched(CudaBlasHandle handle, int n, CUdeviceptr A, int lda, CUdeviceptr Ainv, int lda_inv, CUdeviceptr info, int batchSize) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasZscal_v2(CudaBlasHandle handle, int n, ref cuDoubleComplex alpha, CUdeviceptr x, int incx) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasZtrsv_v2(CudaBlasHandle handle, FillMode uplo, Operation trans, DiagType diag, int n, CUdeviceptr A, int lda, CUdeviceptr x, int incx) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasZaxpy_v2(CudaBlasHandle handle, int n, ref cuDoubleComplex alpha, CUdeviceptr x, int incx, CUdeviceptr y, int incy) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasSdot_v2(CudaBlasHandle handle, int n, CUdeviceptr x, int incx, CUdeviceptr y, int incy, ref float result) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasDdot_v2(CudaBlasHandle handle, int n, CUdeviceptr x, int incx, CUdeviceptr y, int incy, ref double result) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasCdotc_v2(CudaBlasHandle handle, int n, CUdeviceptr x, int incx, CUdeviceptr y, int incy, out cuFloatComplex result) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasZdotc_v2(CudaBlasHandle handle, int n, CUdeviceptr x, int incx, CUdeviceptr y, int incy, out cuDoubleComplex result) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasSasum_v2(CudaBlasHandle handle, int n, CUdeviceptr x, int incx, ref float result) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasDasum_v2(CudaBlasHandle handle, int n, CUdeviceptr x, int incx, ref double result) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasScasum_v2(CudaBlasHandle handle, int n, CUdeviceptr x, int incx, ref float result) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasDzasum_v2(CudaBlasHandle handle, int n, CUdeviceptr x, int incx, ref double result) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasSnrm2_v2(CudaBlasHandle handle, int n, CUdeviceptr x, int incx, ref float result) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasDnrm2_v2(CudaBlasHandle handle, int n, CUdeviceptr x, int incx, ref double result) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasScnrm2_v2(CudaBlasHandle handle, int n, CUdeviceptr x, int incx, ref float result) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasDznrm2_v2(CudaBlasHandle handle, int n, CUdeviceptr x, int incx, ref double result) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasIsamax_v2(CudaBlasHandle handle, int n, CUdeviceptr x, int incx, out int result) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasIsamin_v2(CudaBlasHandle handle, int n, CUdeviceptr x, int incx, out int result) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasIdamax_v2(CudaBlasHandle handle, int n, CUdeviceptr x, int incx, out int result) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasIdamin_v2(CudaBlasHandle handle, int n, CUdeviceptr x, int incx, out int result) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasIcamax_v2(CudaBlasHandle handle, int n, CUdeviceptr x, int incx, out int result) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasIcamin_v2(CudaBlasHandle handle, int n, CUdeviceptr x, int incx, out int result) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasIzamax_v2(CudaBlasHandle handle, int n, CUdeviceptr x, int incx, out int result) { throw CUDA.NoDevice(); }
		public static CublasStatus cublasIzamin_v2(CudaBlasHandle handle, int n, CUdeviceptr x, int incx, out int result) { throw CUDA.NoDevice(); }
	}
}

namespace GASS.CUDA.Solve
{
	using GASS.CUDA.BLAS;

	/// <summary>A dense cuSOLVER handle (cusolverDn).</summary>
	public class CudaSolveDense : IDisposable
	{
		/// <summary>Creates the handle (cusolverDnCreate): fails, no device.</summary>
		public CudaSolveDense() { throw CUDA.NoDevice(); }

		public void Dispose() { }
		public void SetStream(CUstream stream) { throw CUDA.NoDevice(); }

		public int PotrfBufferSize<T>(FillMode uplo, int n, CudaDeviceVariable<T> A, int lda) where T : struct { throw CUDA.NoDevice(); }
		public void Potrf<T>(FillMode uplo, int n, CudaDeviceVariable<T> A, int lda, CudaDeviceVariable<T> workspace, int lwork, CudaDeviceVariable<int> devInfo) where T : struct { throw CUDA.NoDevice(); }
		public void Potrs<T>(FillMode uplo, int n, int nrhs, CudaDeviceVariable<T> A, int lda, CudaDeviceVariable<T> B, int ldb, CudaDeviceVariable<int> devInfo) where T : struct { throw CUDA.NoDevice(); }
		public int GetrfBufferSize<T>(int m, int n, CudaDeviceVariable<T> A, int lda) where T : struct { throw CUDA.NoDevice(); }
		public void Getrf<T>(int m, int n, CudaDeviceVariable<T> A, int lda, CudaDeviceVariable<T> workspace, CudaDeviceVariable<int> devIpiv, CudaDeviceVariable<int> devInfo) where T : struct { throw CUDA.NoDevice(); }
		public void Getrs<T>(Operation trans, int n, int nrhs, CudaDeviceVariable<T> A, int lda, CudaDeviceVariable<int> devIpiv, CudaDeviceVariable<T> B, int ldb, CudaDeviceVariable<int> devInfo) where T : struct { throw CUDA.NoDevice(); }
		public int GeqrfBufferSize<T>(int m, int n, CudaDeviceVariable<T> A, int lda) where T : struct { throw CUDA.NoDevice(); }
		public void Geqrf<T>(int m, int n, CudaDeviceVariable<T> A, int lda, CudaDeviceVariable<T> tau, CudaDeviceVariable<T> workspace, int lwork, CudaDeviceVariable<int> devInfo) where T : struct { throw CUDA.NoDevice(); }
		public void Ormqr<T>(SideMode side, Operation trans, int m, int n, int k, CudaDeviceVariable<T> A, int lda, CudaDeviceVariable<T> tau, CudaDeviceVariable<T> C, int ldc, CudaDeviceVariable<T> work, int lwork, CudaDeviceVariable<int> devInfo) where T : struct { throw CUDA.NoDevice(); }
		public void Unmqr<T>(SideMode side, Operation trans, int m, int n, int k, CudaDeviceVariable<T> A, int lda, CudaDeviceVariable<T> tau, CudaDeviceVariable<T> C, int ldc, CudaDeviceVariable<T> work, int lwork, CudaDeviceVariable<int> devInfo) where T : struct { throw CUDA.NoDevice(); }
		public int GesvdBufferSizeFloat(int m, int n) { throw CUDA.NoDevice(); }
		public int GesvdBufferSizeDouble(int m, int n) { throw CUDA.NoDevice(); }
		public int GesvdBufferSizeFloatComplex(int m, int n) { throw CUDA.NoDevice(); }
		public int GesvdBufferSizeDoubleComplex(int m, int n) { throw CUDA.NoDevice(); }
		public void Gesvd<T, TReal>(char jobu, char jobvt, int m, int n, CudaDeviceVariable<T> A, int lda, CudaDeviceVariable<TReal> S, CudaDeviceVariable<T> U, int ldu, CudaDeviceVariable<T> VT, int ldvt, CudaDeviceVariable<T> work, int lwork, CudaDeviceVariable<TReal> rwork, CudaDeviceVariable<int> devInfo) where T : struct where TReal : struct { throw CUDA.NoDevice(); }
	}
}
