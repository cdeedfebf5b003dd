/*
 * Solves A·X = B for a stack of linear systems with cuBLAS getrsBatched, where A already holds LU
 * factors and P the pivot indices, for real and complex data. Each overload pins A, B and P, then
 * builds two device pointer arrays with one entry per stacked matrix, because the batched routine
 * takes an array of matrix pointers rather than a single buffer. These arrays are pinned too, the
 * context is bound to the command's stream, and the S/D or C/Z routine is chosen by precision. B
 * is overwritten with the solutions, and the library's info value is returned.
 */
using System;
using System.Runtime.InteropServices;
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
		/// Solves the linear system independantly for each matrix.
		/// Uses the BLAS/LAPACK Library for Matrix Factoring and Solving.
		/// </summary>
		public static Int32 lusolvebatched(Matrix mA, Matrix mB, Matrix mP)
		{
			BLASContext ctx;
			EnterFunction("blas_lusolvebatched", out ctx);

			int info = 0;
			Operation trans = Operation.NonTranspose;

			using (ICommand cmd = ctx.engine.CreateCommand())
			{
				using (IPin pinnedA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
				{
					// B is pinned read-write because the solve overwrites each right-hand side
					// with its solution.
					using (IPin pinnedB = ctx.engine.PinObject(mB, ctx.target, ReadWriteModes.ReadWrite))
					{
						using (IPin pinnedP = ctx.engine.PinObject(mP, ctx.target, ReadWriteModes.Read))
						{
							cmd.Add(pinnedA);
							cmd.Add(pinnedB);
							cmd.Add(pinnedP);

							// The pointer arrays need the device address of the pinned data, so
							// they are built only after A and B are pinned. Entry i is the base
							// address plus i times the byte size of one stacked matrix. With a
							// 4-byte scalar and 3×3 matrices the stride is 36 bytes, giving base,
							// base+36, base+72 and so on for dim1 entries.
							Matrix pointerArrayA = CreateStridedPointerArray(ctx, mA.dim1, GetCUDAPointer(pinnedA), Marshal.SizeOf(ctx.engine.TypeEnvironment.NativeScalarType) * mA.dim2 * mA.dim3);
							Matrix pointerArrayB = CreateStridedPointerArray(ctx, mB.dim1, GetCUDAPointer(pinnedB), Marshal.SizeOf(ctx.engine.TypeEnvironment.NativeScalarType) * mB.dim2 * mB.dim3);

							using (IPin pinnedPointerA = ctx.engine.PinObject(pointerArrayA, ctx.target, ReadWriteModes.Read))
							{
								using (IPin pinnedPointerB = ctx.engine.PinObject(pointerArrayB, ctx.target, ReadWriteModes.Read))
								{
									// The pointer arrays join the command like the data pins, so
									// they are resident on the target for the call.
									cmd.Add(pinnedPointerA);
									cmd.Add(pinnedPointerB);

									ctx.Select();
									ctx.SetStream(GetStream(cmd));

									if (ctx.isSinglePrecision == true)
									{
										cmd.BeginLibCall("cuBLAS", "SgetrsBatched");
										// n is dim2 of A, the right-hand-side count is dim2 of B,
										// the leading dimensions are dim3 of each, and the batch
										// count passed is mA.dim1.
										CheckError(CudaBlasNativeMethods.cublasSgetrsBatched(ctx.blas.CublasHandle, trans, mA.dim2, mB.dim2, GetCUDAPointer(pinnedPointerA), mA.dim3, GetCUDAPointer(pinnedP), GetCUDAPointer(pinnedPointerB), mB.dim3, out info, mA.dim1));
										cmd.EndLibCall();
									}
									else
									{
										cmd.BeginLibCall("cuBLAS", "DgetrsBatched");
										CheckError(CudaBlasNativeMethods.cublasDgetrsBatched(ctx.blas.CublasHandle, trans, mA.dim2, mB.dim2, GetCUDAPointer(pinnedPointerA), mA.dim3, GetCUDAPointer(pinnedP), GetCUDAPointer(pinnedPointerB), mB.dim3, out info, mA.dim1));
										cmd.EndLibCall();
									}

									// The temporary pointer arrays are released right after the
									// call, while their pins are still open.
									pointerArrayA.Release();
									pointerArrayB.Release();
								}
							}
						}
					}
				}
			}

			// info starts at 0 and holds whatever the library wrote through its out parameter.
			return info;
		}

		/// <summary> 
		/// Solves the linear system independantly for each matrix.
		/// Uses the BLAS/LAPACK Library for Matrix Factoring and Solving.
		/// </summary>
		public static Int32 lusolvebatched(ComplexMatrix mA, ComplexMatrix mB, Matrix mP)
		{
			BLASContext ctx;
			EnterFunction("blas_lusolvebatched", out ctx);

			int info = 0;
			Operation trans = Operation.NonTranspose;

			using (ICommand cmd = ctx.engine.CreateCommand())
			{
				using (IPin pinnedA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
				{
					using (IPin pinnedB = ctx.engine.PinObject(mB, ctx.target, ReadWriteModes.ReadWrite))
					{
						// Pivot indices stay in a real Matrix even for complex systems.
						using (IPin pinnedP = ctx.engine.PinObject(mP, ctx.target, ReadWriteModes.Read))
						{
							cmd.Add(pinnedA);
							cmd.Add(pinnedB);
							cmd.Add(pinnedP);

							// Same layout as the real overload, but the stride uses the byte size
							// of the native complex element type.
							Matrix pointerArrayA = CreateStridedPointerArray(ctx, mA.dim1, GetCUDAPointer(pinnedA), Marshal.SizeOf(ctx.engine.TypeEnvironment.NativeComplexType) * mA.dim2 * mA.dim3);
							Matrix pointerArrayB = CreateStridedPointerArray(ctx, mB.dim1, GetCUDAPointer(pinnedB), Marshal.SizeOf(ctx.engine.TypeEnvironment.NativeComplexType) * mB.dim2 * mB.dim3);

							using (IPin pinnedPointerA = ctx.engine.PinObject(pointerArrayA, ctx.target, ReadWriteModes.Read))
							{
								using (IPin pinnedPointerB = ctx.engine.PinObject(pointerArrayB, ctx.target, ReadWriteModes.Read))
								{
									cmd.Add(pinnedPointerA);
									cmd.Add(pinnedPointerB);

									ctx.Select();
									ctx.SetStream(GetStream(cmd));

									if (ctx.isSinglePrecision == true)
									{
										cmd.BeginLibCall("cuBLAS", "CgetrsBatched");
										CheckError(CudaBlasNativeMethods.cublasCgetrsBatched(ctx.blas.CublasHandle, trans, mA.dim2, mB.dim2, GetCUDAPointer(pinnedPointerA), mA.dim3, GetCUDAPointer(pinnedP), GetCUDAPointer(pinnedPointerB), mB.dim3, out info, mA.dim1));
										cmd.EndLibCall();
									}
									else
									{
										cmd.BeginLibCall("cuBLAS", "ZgetrsBatched");
										CheckError(CudaBlasNativeMethods.cublasZgetrsBatched(ctx.blas.CublasHandle, trans, mA.dim2, mB.dim2, GetCUDAPointer(pinnedPointerA), mA.dim3, GetCUDAPointer(pinnedP), GetCUDAPointer(pinnedPointerB), mB.dim3, out info, mA.dim1));
										cmd.EndLibCall();
									}

									pointerArrayA.Release();
									pointerArrayB.Release();
								}
							}
						}
					}
				}
			}

			return info;
		}
	}
}
