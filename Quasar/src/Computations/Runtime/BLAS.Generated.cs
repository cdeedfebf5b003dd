/*
 * Computes C = α·op(A) + β·op(B) on the GPU through cuBLAS geam, for real and complex matrices.
 * Each overload pins A, B and C on the context's target inside one command and binds the BLAS
 * context to that command's stream. It then picks the S/D or C/Z routine from the context's
 * precision, converting the scalars for single precision. A context that is neither single nor
 * double precision throws NotSupportedException.
 */
using System;
using GASS.CUDA;
using GASS.CUDA.Types;
using GASS.CUDA.FFT;
using GASS.CUDA.BLAS;

using GASS;

namespace Quasar.Computations.Runtime
{
	using Quasar.Computations;
	using Quasar.Computations.Math;
    
	public static partial class BLAS
	{
		/// <summary>
        /// blas_geam: Generated C#, Q = α op ( A ) + β op ( B )
        /// </summary>

        public static void geam(Matrix mA, Matrix mB, Matrix mC, bool tranA, bool tranB, double dAlpha, double dBeta)
		{
			BLASContext ctx;
			EnterFunction("blas_geam", out ctx);

			using (ICommand cmd = ctx.engine.CreateCommand())
			{
				using (IPin pinnedA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
				{
					using (IPin pinnedB = ctx.engine.PinObject(mB, ctx.target, ReadWriteModes.Read))
					{
						// C is pinned write-only when β is zero, so its earlier contents are not
						// needed on the target; any other β pins it read-write.
						using (IPin pinnedC = ctx.engine.PinObject(mC, ctx.target, (dBeta == 0) ? ReadWriteModes.Write : ReadWriteModes.ReadWrite))
						{
							cmd.Add(pinnedA);
							cmd.Add(pinnedB);
							cmd.Add(pinnedC);

							// The context is selected before its stream is set, and both happen
							// before the library call, so cuBLAS runs on the stream tied to this
							// command and its pins.
							ctx.Select();
							ctx.SetStream(GetStream(cmd));

							if (ctx.isSinglePrecision == true)
							{
								// Sgeam takes float scalars, so α and β are narrowed here; the
								// double branch passes dAlpha and dBeta by reference as given.
								float alpha = (float)dAlpha;
								float beta = (float)dBeta;

								cmd.BeginLibCall("cuBLAS", "cublasSgeam");
								// cuBLAS reads column-major storage, so with leading dimension
								// dim2 each stored row of A acts as one column. m and n are
								// therefore taken as dim2 and dim1 without transpose, and as dim1
								// and dim2 with it. For a 3×4 mA without transpose, m = 4, n = 3,
								// lda = 4.
								CheckError(CudaBlasNativeMethods.cublasSgeam(ctx.blas.CublasHandle, tranA ? Operation.Transpose : Operation.NonTranspose, tranB ? Operation.Transpose : Operation.NonTranspose, tranA ? mA.dim1 : mA.dim2, !tranA ? mA.dim1 : mA.dim2, ref alpha, GetCUDAPointer(pinnedA), mA.dim2, ref beta, GetCUDAPointer(pinnedB), mB.dim2, GetCUDAPointer(pinnedC), mC.dim2));
								cmd.EndLibCall();
							}
							else if (ctx.isDoublePrecision == true)
							{
								cmd.BeginLibCall("cuBLAS", "cublasDgeam");
								CheckError(CudaBlasNativeMethods.cublasDgeam(ctx.blas.CublasHandle, tranA ? Operation.Transpose : Operation.NonTranspose, tranB ? Operation.Transpose : Operation.NonTranspose, tranA ? mA.dim1 : mA.dim2, !tranA ? mA.dim1 : mA.dim2, ref dAlpha, GetCUDAPointer(pinnedA), mA.dim2, ref dBeta, GetCUDAPointer(pinnedB), mB.dim2, GetCUDAPointer(pinnedC), mC.dim2));
								cmd.EndLibCall();
							}
							else
							{
								throw new System.NotSupportedException();
							}
						}
					}
				}
			}
		}

        /// <summary>
        /// blas_geam: Generated C#, Q = α op ( A ) + β op ( B )
        /// </summary>

        public static void geam(ComplexMatrix mA, ComplexMatrix mB, ComplexMatrix mC, bool tranA, bool tranB, cuDoubleComplex zAlpha, cuDoubleComplex zBeta)
		{
			BLASContext ctx;
			EnterFunction("blas_geam", out ctx);

			using (ICommand cmd = ctx.engine.CreateCommand())
			{
				using (IPin pinnedA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
				{
					using (IPin pinnedB = ctx.engine.PinObject(mB, ctx.target, ReadWriteModes.Read))
					{
						// Same rule as the real overload: C is write-only only when β converts to
						// a complex zero.
						using (IPin pinnedC = ctx.engine.PinObject(mC, ctx.target, (BLAS.ToComplex(zBeta) == 0) ? ReadWriteModes.Write : ReadWriteModes.ReadWrite))
						{
							cmd.Add(pinnedA);
							cmd.Add(pinnedB);
							cmd.Add(pinnedC);

							ctx.Select();
							ctx.SetStream(GetStream(cmd));

							if (ctx.isSinglePrecision == true)
							{
								// Cgeam takes single-precision complex scalars, so both are
								// converted from the double-precision inputs.
								cuFloatComplex alpha = ToFloatComplex(zAlpha);
								cuFloatComplex beta = ToFloatComplex(zBeta);
								cmd.BeginLibCall("cuBLAS", "cublasCgeam");
								CheckError(CudaBlasNativeMethods.cublasCgeam(ctx.blas.CublasHandle, tranA ? Operation.Transpose : Operation.NonTranspose, tranB ? Operation.Transpose : Operation.NonTranspose, tranA ? mA.dim1 : mA.dim2, !tranA ? mA.dim1 : mA.dim2, ref alpha, GetCUDAPointer(pinnedA), mA.dim2, ref beta, GetCUDAPointer(pinnedB), mB.dim2, GetCUDAPointer(pinnedC), mC.dim2));
								cmd.EndLibCall();
							}
							else if (ctx.isDoublePrecision == true)
							{
								cmd.BeginLibCall("cuBLAS", "cublasZgeam");
								CheckError(CudaBlasNativeMethods.cublasZgeam(ctx.blas.CublasHandle, tranA ? Operation.Transpose : Operation.NonTranspose, tranB ? Operation.Transpose : Operation.NonTranspose, tranA ? mA.dim1 : mA.dim2, !tranA ? mA.dim1 : mA.dim2, ref zAlpha, GetCUDAPointer(pinnedA), mA.dim2, ref zBeta, GetCUDAPointer(pinnedB), mB.dim2, GetCUDAPointer(pinnedC), mC.dim2));
								cmd.EndLibCall();
							}
							else
							{
								throw new System.NotSupportedException();
							}
						}
					}
				}
			}
		}
	}
}
