/*
 * Wraps cuBLAS routines as Quasar runtime functions: batched matrix multiply, plus index of
 * largest or smallest magnitude, absolute sum, axpy, dot product and Euclidean norm, each for real
 * and complex matrices. Every method follows one sequence: EnterFunction yields a BLASContext, an
 * engine command is created, each operand is pinned on ctx.target with the access it needs, the
 * pins join the command, the context is selected and the command's stream is bound to it, and the
 * native call is wrapped in BeginLibCall/EndLibCall. The context's precision flags, not the
 * matrices, choose the single- or double-precision routine. Scalar results return as a QValue,
 * while in-place routines return QValue.Empty.
 */
using System;
using GASS.CUDA;
using GASS.CUDA.BLAS;
using GASS.CUDA.Types;
using Quasar.Computations.Math;

namespace Quasar.Computations.Runtime
{
    public static partial class BLAS
    {
        #region gemm batched

        /// <summary>
        /// Multiplies mA.dim1 matrix pairs in one batched call and writes into the memory pinned
        /// for mD, with alpha scaling the product and beta the existing output. dim3 is passed as
        /// the leading dimension of every operand, so within each slice dim3 is the contiguous
        /// extent.
        /// </summary>
        public static QValue blas_gemmbatched(bool tranA, bool tranB, double dAlpha, double dBeta, Matrix mA, Matrix mB, Matrix mC, Matrix mD)
        {
            BLASContext ctx;
            // EnterFunction fills ctx with what every later step reads: the engine, the target
            // device, the cuBLAS handle and the precision flags.
            BLAS.EnterFunction("blas_gemmbatched", out ctx);

            {
                // Nested using blocks dispose the pins before the command, in reverse order, even
                // when the native call throws.
                using (ICommand cmd = ctx.engine.CreateCommand())
                {
                    // A and B are only read. The output pin asks for write-only access when beta
                    // is zero, because gemm then ignores the old contents of C and the engine need
                    // not provide them. Any nonzero beta, such as 0.5, needs ReadWrite.
                    using (IPin pinA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
                    using (IPin pinB = ctx.engine.PinObject(mB, ctx.target, ReadWriteModes.Read))
                    using (IPin pinC = ctx.engine.PinObject(mD, ctx.target, dBeta == 0.0 ? ReadWriteModes.Write : ReadWriteModes.ReadWrite))
                    {
                        // All three pins join the command before GetStream(cmd) is queried and the
                        // cuBLAS handle is bound.
                        cmd.Add(pinA);
                        cmd.Add(pinB);
                        cmd.Add(pinC);
                        // Select makes this context current, and SetStream points the cuBLAS
                        // handle at the command's stream, so the library call is queued there.
                        ctx.Select();
                        ctx.SetStream(GetStream(cmd));

                        // Sizes follow the transpose flags. For mA with dim2 = 4, dim3 = 3 and
                        // tranA false, m = 3 and k = 4. With tranA true they swap to m = 4, k = 3.
                        // n comes from mB the same way.
                        int m = tranA ? mA.dim2 : mA.dim3;
                        int k = tranA ? mA.dim3 : mA.dim2;
                        int n = tranB ? mB.dim2 : mB.dim3;
                        int q = tranB ? mB.dim3 : mB.dim2;

                        // If neither precision flag is set, the method throws
                        // NotImplementedException before any library call.
                        if (ctx.isSinglePrecision)
                        {
                            // The scalars are narrowed to float for the S routine, so a value with
                            // no exact float form, such as 0.1, is rounded.
                            float _dAlpha = (float)dAlpha;
                            float _dBeta = (float)dBeta;
                            // BeginLibCall and EndLibCall bracket the native call by library and
                            // routine name. If CheckError throws, EndLibCall is not reached.
                            cmd.BeginLibCall("cuBLAS", "cublasSgemmBatched");
                            // The flags are inverted when mapped to cuBLAS: tranA false passes
                            // Transpose and true passes NonTranspose. Sizes go in the order k, n,
                            // m, with leading dimensions mA.dim3, mB.dim3 and mC.dim3 and mA.dim1
                            // as the batch count.
                            CheckError(CudaBlasNativeMethods.cublasSgemmBatched(ctx.blas.CublasHandle, tranA ? Operation.NonTranspose : Operation.Transpose,
                                tranB ? Operation.NonTranspose : Operation.Transpose, k, n, m, ref _dAlpha, GetCUDAPointer(pinA), mA.dim3, GetCUDAPointer(pinB), mB.dim3,
                                ref _dBeta, GetCUDAPointer(pinC), mC.dim3, mA.dim1));
                            cmd.EndLibCall();
                        }
                        else if (ctx.isDoublePrecision)
                        {
                            cmd.BeginLibCall("cuBLAS", "cublasDgemmBatched");
                            // Same call shape as the single path, but the double scalars are
                            // passed by reference unchanged.
                            CheckError(CudaBlasNativeMethods.cublasDgemmBatched(ctx.blas.CublasHandle, tranA ? Operation.NonTranspose : Operation.Transpose,
                                tranB ? Operation.NonTranspose : Operation.Transpose, k, n, m, ref dAlpha, GetCUDAPointer(pinA), mA.dim3, GetCUDAPointer(pinB), mB.dim3,
                                ref dBeta, GetCUDAPointer(pinC), mC.dim3, mA.dim1));
                            cmd.EndLibCall();
                        }
                        else 
                            throw new NotImplementedException();

                        // The product stays in mD's device memory, so there is no scalar to hand
                        // back.
                        return QValue.Empty;
                    }
                }
            }
        }
        #endregion
        #region gemm batched complex

        /// <summary>
        /// Complex counterpart of the real overload. Sizes, leading dimensions, batch count and
        /// transpose mapping are the same. Only the scalar type and the C or Z routine differ.
        /// </summary>
        public static QValue blas_gemmbatched(bool tranA, bool tranB, cuDoubleComplex zAlpha, cuDoubleComplex zBeta, ComplexMatrix mA, ComplexMatrix mB, ComplexMatrix mC, ComplexMatrix mD)
        {
            BLASContext ctx;
            BLAS.EnterFunction("blas_gemmbatched", out ctx);

            {
                using (ICommand cmd = ctx.engine.CreateCommand())
                {
                    using (IPin pinA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
                    using (IPin pinB = ctx.engine.PinObject(mB, ctx.target, ReadWriteModes.Read))
                    using (IPin pinC = ctx.engine.PinObject(mD, ctx.target, BLAS.ToComplex(zBeta) == 0.0 ? ReadWriteModes.Write : ReadWriteModes.ReadWrite))
                    {
                        cmd.Add(pinA);
                        cmd.Add(pinB);
                        cmd.Add(pinC);
                        ctx.Select();
                        ctx.SetStream(GetStream(cmd));

                        // Same size derivation as the real overload, read from the complex
                        // matrices' dims.
                        int m = tranA ? mA.dim2 : mA.dim3;
                        int k = tranA ? mA.dim3 : mA.dim2;
                        int n = tranB ? mB.dim2 : mB.dim3;
                        int q = tranB ? mB.dim3 : mB.dim2;

                        if (ctx.isSinglePrecision)
                        {
                            // Both complex scalars are narrowed to single precision, because the C
                            // routine takes cuFloatComplex.
                            cuFloatComplex _zAlpha = BLAS.ToFloatComplex(zAlpha);
                            cuFloatComplex _zBeta = BLAS.ToFloatComplex(zBeta);
                            cmd.BeginLibCall("cuBLAS", "cublasCgemmBatched");
                            CheckError(CudaBlasNativeMethods.cublasCgemmBatched(ctx.blas.CublasHandle, tranA ? Operation.NonTranspose : Operation.Transpose,
                                tranB ? Operation.NonTranspose : Operation.Transpose, k, n, m, ref _zAlpha, GetCUDAPointer(pinA), mA.dim3, GetCUDAPointer(pinB), mB.dim3,
                                ref _zBeta, GetCUDAPointer(pinC), mC.dim3, mA.dim1));
                            cmd.EndLibCall();
                        }
                        else if (ctx.isDoublePrecision)
                        {
                            cmd.BeginLibCall("cuBLAS", "cublasZgemmBatched");
                            // The double-complex scalars are passed by reference without
                            // conversion.
                            CheckError(CudaBlasNativeMethods.cublasZgemmBatched(ctx.blas.CublasHandle, tranA ? Operation.NonTranspose : Operation.Transpose,
                                tranB ? Operation.NonTranspose : Operation.Transpose, k, n, m, ref zAlpha, GetCUDAPointer(pinA), mA.dim3, GetCUDAPointer(pinB), mB.dim3,
                                ref zBeta, GetCUDAPointer(pinC), mC.dim3, mA.dim1));
                            cmd.EndLibCall();
                        }
                        else
                            throw new NotImplementedException();

                        return QValue.Empty;
                    }
                }
            }
        }
        #endregion
        #region amax

        /// <summary>
        /// Returns the index cuBLAS reports for the element of largest absolute value, treating all
        /// numel elements of mA as one vector with stride 1. cuBLAS indices are 1-based, so [3, -7,
        /// 5] gives 2.
        /// </summary>
        public static QValue blas_amax(Matrix mA)
        {
            BLASContext ctx;
            BLAS.EnterFunction("blas_amax", out ctx);

            // Stays 0 if the context is neither single nor double precision, since no branch runs
            // and nothing is thrown. 0 is never a valid 1-based index.
            int result = 0;
            {
                using (ICommand cmd = ctx.engine.CreateCommand())
                {
                    using (IPin pinA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
                    {
                        cmd.Add(pinA);
                        ctx.Select();
                        ctx.SetStream(GetStream(cmd));
                        if (ctx.isSinglePrecision)
                        {
                            cmd.BeginLibCall("cuBLAS", "cublasIsamax_v2");
                            // LongToInt narrows numel to the int element count the cuBLAS
                            // signature takes.
                            CheckError(CudaBlasNativeMethods.cublasIsamax_v2(ctx.blas.CublasHandle, Math.Math2.LongToInt(mA.numel), GetCUDAPointer(pinA), 1, out result));
                            cmd.EndLibCall();
                        }
                        else if (ctx.isDoublePrecision)
                        {
                            cmd.BeginLibCall("cuBLAS", "cublasIdamax_v2");
                            CheckError(CudaBlasNativeMethods.cublasIdamax_v2(ctx.blas.CublasHandle, Math.Math2.LongToInt(mA.numel), GetCUDAPointer(pinA), 1, out result));
                            cmd.EndLibCall();
                        }

                        // The int index converts implicitly to QValue on return, after which the
                        // pin and command are disposed.
                        return result;
                    }
                }
            }
        }
        #endregion
        #region amax complex

        /// <summary>
        /// For complex data cuBLAS ranks elements by |re| + |im|, not by modulus. For [(3,4),
        /// (0,6)] the sums are 7 and 6, so the result is 1 even though the second element has the
        /// larger modulus.
        /// </summary>
        public static QValue blas_amax(ComplexMatrix mA)
        {
            BLASContext ctx;
            BLAS.EnterFunction("blas_amax", out ctx);

            // Remains 0 when no precision branch matches, just as in the real overload.
            int result = 0;
            {
                using (ICommand cmd = ctx.engine.CreateCommand())
                {
                    using (IPin pinA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
                    {

                        cmd.Add(pinA);
                        ctx.Select();
                        ctx.SetStream(GetStream(cmd));
                        if (ctx.isSinglePrecision)
                        {
                            cmd.BeginLibCall("cuBLAS", "cublasIcamax_v2");
                            CheckError(CudaBlasNativeMethods.cublasIcamax_v2(ctx.blas.CublasHandle, Math.Math2.LongToInt(mA.numel), GetCUDAPointer(pinA), 1, out result));
                            cmd.EndLibCall();
                        }
                        else if (ctx.isDoublePrecision)
                        {
                            cmd.BeginLibCall("cuBLAS", "cublasIzamax_v2");
                            CheckError(CudaBlasNativeMethods.cublasIzamax_v2(ctx.blas.CublasHandle, Math.Math2.LongToInt(mA.numel), GetCUDAPointer(pinA), 1, out result));
                            cmd.EndLibCall();
                        }

                        return result;
                    }
                }
            }
        }
        #endregion
        #region amin

        /// <summary>
        /// Like blas_amax but cuBLAS picks the smallest absolute value, reporting the lowest index
        /// on ties. For [4, -1, 1] the result is 2.
        /// </summary>
        public static QValue blas_amin(Matrix mA)
        {
            BLASContext ctx;
            BLAS.EnterFunction("blas_amin", out ctx);

            // 0 is returned unchanged if neither precision flag is set.
            int result = 0;
            {
                using (ICommand cmd = ctx.engine.CreateCommand())
                {
                    using (IPin pinA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
                    {
                        cmd.Add(pinA);
                        ctx.Select();
                        ctx.SetStream(GetStream(cmd));
                        if (ctx.isSinglePrecision)
                        {
                            cmd.BeginLibCall("cuBLAS", "cublasIsamin_v2");
                            CheckError(CudaBlasNativeMethods.cublasIsamin_v2(ctx.blas.CublasHandle, Math.Math2.LongToInt(mA.numel), GetCUDAPointer(pinA), 1, out result));
                            cmd.EndLibCall();
                        }
                        else if (ctx.isDoublePrecision)
                        {
                            cmd.BeginLibCall("cuBLAS", "cublasIdamin_v2");
                            CheckError(CudaBlasNativeMethods.cublasIdamin_v2(ctx.blas.CublasHandle, Math.Math2.LongToInt(mA.numel), GetCUDAPointer(pinA), 1, out result));
                            cmd.EndLibCall();
                        }

                        return result;
                    }
                }
            }
        }
        #endregion
        #region amin complex

        /// <summary>
        /// Complex minimum, ranked by |re| + |im| per element. For [(2,2), (0,3)] the sums are 4
        /// and 3, so the result is 2.
        /// </summary>
        public static QValue blas_amin(ComplexMatrix mA)
        {
            BLASContext ctx;
            BLAS.EnterFunction("blas_amin", out ctx);

            int result = 0;
            {
                using (ICommand cmd = ctx.engine.CreateCommand())
                {
                    using (IPin pinA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
                    {
                        cmd.Add(pinA);
                        ctx.Select();
                        ctx.SetStream(GetStream(cmd));
                        if (ctx.isSinglePrecision)
                        {
                            cmd.BeginLibCall("cuBLAS", "cublasIcamin_v2");
                            CheckError(CudaBlasNativeMethods.cublasIcamin_v2(ctx.blas.CublasHandle, Math.Math2.LongToInt(mA.numel), GetCUDAPointer(pinA), 1, out result));
                            cmd.EndLibCall();
                        }
                        else if (ctx.isDoublePrecision)
                        {
                            cmd.BeginLibCall("cuBLAS", "cublasIzamin_v2");
                            CheckError(CudaBlasNativeMethods.cublasIzamin_v2(ctx.blas.CublasHandle, Math.Math2.LongToInt(mA.numel), GetCUDAPointer(pinA), 1, out result));
                            cmd.EndLibCall();
                        }

                        return result;
                    }
                }
            }
        }
        #endregion
        #region asum

        /// <summary>
        /// Sums the absolute values of all numel elements as one flat vector. [1, -2, 3] gives 6.
        /// </summary>
        public static QValue blas_asum(Matrix mA)
        {
            BLASContext ctx;
            BLAS.EnterFunction("blas_asum", out ctx);
            // Left as QValue.Empty when neither precision branch runs, so callers can receive an
            // empty value rather than a number.
            QValue result = QValue.Empty;
            using (ICommand cmd = ctx.engine.CreateCommand())
            {
                using (IPin pinA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
                {

                    cmd.Add(pinA);
                    ctx.Select();
                    ctx.SetStream(GetStream(cmd));
                    if (ctx.isSinglePrecision)
                    {
                        float fResult = 0.0f;
                        cmd.BeginLibCall("cuBLAS", "cublasSasum_v2");
                        // The sum is written into fResult through ref before it is copied into
                        // result.
                        CheckError(CudaBlasNativeMethods.cublasSasum_v2(ctx.blas.CublasHandle, Math.Math2.LongToInt(mA.numel), GetCUDAPointer(pinA), 1, ref fResult));
                        cmd.EndLibCall();
                        // The float converts implicitly to QValue, so single-precision callers get
                        // a single-precision sum.
                        result = fResult;
                    }
                    else if (ctx.isDoublePrecision)
                    {
                        double dResult = 0.0;
                        cmd.BeginLibCall("cuBLAS", "cublasDasum_v2");
                        CheckError(CudaBlasNativeMethods.cublasDasum_v2(ctx.blas.CublasHandle, Math.Math2.LongToInt(mA.numel), GetCUDAPointer(pinA), 1, ref dResult));
                        cmd.EndLibCall();
                        result = dResult;
                    }
                }
            }

            return result;
        }
        #endregion
        #region asum complex

        /// <summary>
        /// For complex data each element contributes |re| + |im|, so [(3,4)] gives 7, not the
        /// modulus 5. The result is real in both precisions.
        /// </summary>
        public static QValue blas_asum(ComplexMatrix mA)
        {
            BLASContext ctx;
            BLAS.EnterFunction("blas_asum", out ctx);
            QValue result = QValue.Empty;
            using (ICommand cmd = ctx.engine.CreateCommand())
            {
                using (IPin pinA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
                {
                    cmd.Add(pinA);
                    ctx.Select();
                    ctx.SetStream(GetStream(cmd));
                    if (ctx.isSinglePrecision)
                    {
                        float fResult = 0.0f;
                        cmd.BeginLibCall("cuBLAS", "cublasScasum_v2");
                        CheckError(CudaBlasNativeMethods.cublasScasum_v2(ctx.blas.CublasHandle, Math.Math2.LongToInt(mA.numel), GetCUDAPointer(pinA), 1, ref fResult));
                        cmd.EndLibCall();
                        result = fResult;
                    }
                    else if (ctx.isDoublePrecision)
                    {
                        double dResult = 0.0;
                        cmd.BeginLibCall("cuBLAS", "cublasDzasum_v2");
                        CheckError(CudaBlasNativeMethods.cublasDzasum_v2(ctx.blas.CublasHandle, Math.Math2.LongToInt(mA.numel), GetCUDAPointer(pinA), 1, ref dResult));
                        cmd.EndLibCall();
                        result = dResult;
                    }
                }
            }

            return result;
        }
        #endregion
        #region axpy low

        /// <summary>
        /// Overwrites mY with dAlpha * mX + mY, element by element over mX.numel entries. With
        /// alpha 2, x = [1, 2] and y = [10, 10], y becomes [12, 14].
        /// </summary>
        public static QValue blas_axpy(double dAlpha, Matrix mX, Matrix mY)
        {
            BLASContext ctx;
            BLAS.EnterFunction("blas_axpy", out ctx);
            using (ICommand cmd = ctx.engine.CreateCommand())
            {
                using (IPin pinX = ctx.engine.PinObject(mX, ctx.target, ReadWriteModes.Read))
                {
                    // mY is pinned ReadWrite because its old values are part of the sum and the
                    // result replaces them.
                    using (IPin pinY = ctx.engine.PinObject(mY, ctx.target, ReadWriteModes.ReadWrite))
                    {
                        cmd.Add(pinX);
                        cmd.Add(pinY);
                        ctx.Select();
                        ctx.SetStream(GetStream(cmd));

                        // Any context that is not single precision takes the double routine here.
                        // The other methods instead throw or skip the call.
                        if (ctx.isSinglePrecision)
                        {
                            // Alpha is narrowed to float for the S routine.
                            float alpha = (float)dAlpha;
                            cmd.BeginLibCall("cuBLAS", "cublasSaxpy_v2");
                            CheckError(CudaBlasNativeMethods.cublasSaxpy_v2(ctx.blas.CublasHandle, Math.Math2.LongToInt(mX.numel), ref alpha, 
                                GetCUDAPointer(pinX), 1, GetCUDAPointer(pinY), 1));
                            cmd.EndLibCall();
                        }
                        else
                        {
                            cmd.BeginLibCall("cuBLAS", "cublasDaxpy_v2");
                            CheckError(CudaBlasNativeMethods.cublasDaxpy_v2(ctx.blas.CublasHandle, Math.Math2.LongToInt(mX.numel), ref dAlpha, 
                                GetCUDAPointer(pinX), 1, GetCUDAPointer(pinY), 1));
                            cmd.EndLibCall();
                        }
                    }
                }
            }
            // The update lives in mY, so nothing is returned.
            return QValue.Empty;
        }
        #endregion
        #region axpy complex

        /// <summary>
        /// Complex axpy: mY becomes zAlpha * mX + mY in place. With zAlpha = (0,1) and x = [(1,0)],
        /// y = [(0,0)], y becomes [(0,1)].
        /// </summary>
        public static QValue blas_axpy(cuDoubleComplex zAlpha, ComplexMatrix mX, ComplexMatrix mY)
        {
            BLASContext ctx;
            BLAS.EnterFunction("blas_axpy", out ctx);
            using (ICommand cmd = ctx.engine.CreateCommand())
            {
                using (IPin pinX = ctx.engine.PinObject(mX, ctx.target, ReadWriteModes.Read))
                {
                    using (IPin pinY = ctx.engine.PinObject(mY, ctx.target, ReadWriteModes.ReadWrite))
                    {
                        cmd.Add(pinX);
                        cmd.Add(pinY);
                        ctx.Select();
                        ctx.SetStream(GetStream(cmd));

                        if (ctx.isSinglePrecision)
                        {
                            // zAlpha is narrowed to cuFloatComplex for the C routine. Every
                            // non-single context uses the Z routine with zAlpha as given.
                            cuFloatComplex alpha = BLAS.ToFloatComplex(zAlpha);
                            cmd.BeginLibCall("cuBLAS", "cublasCaxpy_v2");
                            CheckError(CudaBlasNativeMethods.cublasCaxpy_v2(ctx.blas.CublasHandle, Math.Math2.LongToInt(mX.numel),
                                ref alpha, GetCUDAPointer(pinX), 1, GetCUDAPointer(pinY), 1));
                            cmd.EndLibCall();
                        }
                        else
                        {
                            cmd.BeginLibCall("cuBLAS", "cublasZaxpy_v2");
                            CheckError(CudaBlasNativeMethods.cublasZaxpy_v2(ctx.blas.CublasHandle, Math.Math2.LongToInt(mX.numel),
                                ref zAlpha, GetCUDAPointer(pinX), 1, GetCUDAPointer(pinY), 1));
                            cmd.EndLibCall();
                        }
                    }
                }
            }
            return QValue.Empty;
        }
        #endregion
        #region dot low

        /// <summary>
        /// Inner product of mA and mB as flat vectors with stride 1. The count is taken from
        /// mA.numel alone. [1, 2, 3] · [4, 5, 6] = 4 + 10 + 18 = 32.
        /// </summary>
        public static QValue blas_dot(Matrix mA, Matrix mB)
        {
            BLASContext ctx;
            BLAS.EnterFunction("blas_dot", out ctx);
            // Remains Empty if neither precision flag is set.
            QValue result = QValue.Empty;

            using (ICommand cmd = ctx.engine.CreateCommand())
            {
                using (IPin pinA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
                {
                    using (IPin pinB = ctx.engine.PinObject(mB, ctx.target, ReadWriteModes.Read))
                    {
                        cmd.Add(pinA);
                        cmd.Add(pinB);
                        ctx.Select();
                        ctx.SetStream(GetStream(cmd));
                        if (ctx.isSinglePrecision)
                        {
                            float fResult = 0.0f;
                            cmd.BeginLibCall("cuBLAS", "cublasSdot_v2");
                            CheckError(CudaBlasNativeMethods.cublasSdot_v2(ctx.blas.CublasHandle, Math.Math2.LongToInt(mA.numel), GetCUDAPointer(pinA), 1, GetCUDAPointer(pinB), 1, ref fResult));
                            result = fResult;
                            cmd.EndLibCall();
                        }
                        else if (ctx.isDoublePrecision)
                        {
                            double dResult = 0.0;
                            cmd.BeginLibCall("cuBLAS", "cublasDdot_v2");
                            CheckError(CudaBlasNativeMethods.cublasDdot_v2(ctx.blas.CublasHandle, Math.Math2.LongToInt(mA.numel), GetCUDAPointer(pinA), 1, GetCUDAPointer(pinB), 1, ref dResult));
                            result = dResult;
                            cmd.EndLibCall();
                        }
                    }
                }
            }
            return result;
        }
        #endregion
        #region dot complex

        /// <summary>
        /// Uses the conjugated dot product, conjugating each element of mA before multiplying. For
        /// A = [i] and B = [i] the result is conj(i)·i = 1, whereas the unconjugated product would
        /// be -1.
        /// </summary>
        public static QValue blas_dot(ComplexMatrix mA, ComplexMatrix mB)
        {
            BLASContext ctx;
            BLAS.EnterFunction("blas_dot", out ctx);
            QValue result = QValue.Empty;

            using (ICommand cmd = ctx.engine.CreateCommand())
            {
                using (IPin pinA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
                {
                    using (IPin pinB = ctx.engine.PinObject(mB, ctx.target, ReadWriteModes.Read))
                    {
                        cmd.Add(pinA);
                        cmd.Add(pinB);
                        ctx.Select();
                        ctx.SetStream(GetStream(cmd));
                        if (ctx.isSinglePrecision)
                        {
                            cuFloatComplex fResult = new cuFloatComplex();
                            cmd.BeginLibCall("cuBLAS", "cublasCdotc_v2");
                            // The cuBLAS result comes back through out into a cuFloatComplex and
                            // is then converted by ToComplex.
                            CheckError(CudaBlasNativeMethods.cublasCdotc_v2(ctx.blas.CublasHandle, Math.Math2.LongToInt(mA.numel), GetCUDAPointer(pinA), 1, GetCUDAPointer(pinB), 1, out fResult));
                            result = BLAS.ToComplex(fResult);
                            cmd.EndLibCall();
                        }
                        else if (ctx.isDoublePrecision)
                        {
                            cuDoubleComplex fResult = new cuDoubleComplex();
                            cmd.BeginLibCall("cuBLAS", "cublasZdotc_v2");
                            // Same conjugated product in double precision. ToComplex converts the
                            // cuDoubleComplex into the value stored in result.
                            CheckError(CudaBlasNativeMethods.cublasZdotc_v2(ctx.blas.CublasHandle, Math.Math2.LongToInt(mA.numel), GetCUDAPointer(pinA), 1, GetCUDAPointer(pinB), 1, out fResult));
                            result = BLAS.ToComplex(fResult);
                            cmd.EndLibCall();
                        }
                    }
                }
            }
            return result;
        }
        #endregion
        #region nrm2

        /// <summary>
        /// Euclidean norm of all numel elements taken as one vector. [3, 4] gives 5.
        /// </summary>
        public static QValue blas_nrm2(Matrix mA)
        {
            BLASContext ctx;
            BLAS.EnterFunction("blas_nrm2", out ctx);

            // Stays Empty when the context matches neither precision.
            QValue result = QValue.Empty;

            using (ICommand cmd = ctx.engine.CreateCommand())
            {
                using (IPin pinA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
                {
                    cmd.Add(pinA);
                    ctx.Select();
                    ctx.SetStream(GetStream(cmd));
                    if (ctx.isSinglePrecision)
                    {
                        float fResult = 0;
                        cmd.BeginLibCall("cuBLAS", "cublasSnrm2_v2");
                        // The norm is written through ref into fResult and then widened into a
                        // QValue.
                        CheckError(CudaBlasNativeMethods.cublasSnrm2_v2(ctx.blas.CublasHandle, Math.Math2.LongToInt(mA.numel), GetCUDAPointer(pinA), 1, ref fResult));
                        result = fResult;
                        cmd.EndLibCall();
                    }
                    else if (ctx.isDoublePrecision)
                    {
                        double dResult = 0;
                        cmd.BeginLibCall("cuBLAS", "cublasDnrm2_v2");
                        CheckError(CudaBlasNativeMethods.cublasDnrm2_v2(ctx.blas.CublasHandle, Math.Math2.LongToInt(mA.numel), GetCUDAPointer(pinA), 1, ref dResult));
                        result = dResult;
                        cmd.EndLibCall();
                    }
                }
            }

            return result;
            
        }
        #endregion
        #region nrm2 complex

        /// <summary>
        /// Complex norm: the square root of the summed squared moduli. [(3,4)] gives 5 and [(1,1),
        /// (1,1)] gives 2. The result is real in both precisions.
        /// </summary>
        public static QValue blas_nrm2(ComplexMatrix mA)
        {
            BLASContext ctx;
            BLAS.EnterFunction("blas_nrm2", out ctx);

            QValue result = QValue.Empty;

            using (ICommand cmd = ctx.engine.CreateCommand())
            {
                using (IPin pinA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
                {
                    cmd.Add(pinA);
                    ctx.Select();
                    ctx.SetStream(GetStream(cmd));
                    if (ctx.isSinglePrecision)
                    {
                        float fResult = 0;
                        // Scnrm2 takes complex single data but returns a real float.
                        cmd.BeginLibCall("cuBLAS", "cublasScnrm2_v2");
                        CheckError(CudaBlasNativeMethods.cublasScnrm2_v2(ctx.blas.CublasHandle, Math.Math2.LongToInt(mA.numel), GetCUDAPointer(pinA), 1, ref fResult));
                        result = fResult;
                        cmd.EndLibCall();
                    }
                    else if (ctx.isDoublePrecision)
                    {
                        double dResult = 0;
                        // Dznrm2 returns a real double even though the input is double complex.
                        cmd.BeginLibCall("cuBLAS", "cublasDznrm2_v2");
                        CheckError(CudaBlasNativeMethods.cublasDznrm2_v2(ctx.blas.CublasHandle, Math.Math2.LongToInt(mA.numel), GetCUDAPointer(pinA), 1, ref dResult));
                        result = dResult;
                        cmd.EndLibCall();
                    }
                }
            }

            return result;

        }
        #endregion
        
    }
}
