/*
 * Exposes cuBLAS vector routines (index of largest and smallest magnitude, absolute sum, axpy,
 * scaling, dot product, Euclidean norm), the geam matrix add-and-transpose, and a transpose built
 * on geam, as built-in functions on real and complex matrices. Each public function gets a
 * BLASContext from EnterFunction and checks its arguments. It then wraps the native call in a
 * closure that pins the matrices on the context's target, binds the cuBLAS handle to the command's
 * stream, and picks the single- or double-precision entry point. The closure runs at once when the
 * context has no global scheduling queue. Otherwise the functions that compute a scalar hand it to
 * LaunchImmediately, while axpy, scal, geam and transpose, which write into a matrix, hand it to
 * Schedule together with each operand's read/write mode.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using GASS.CUDA;
using GASS.CUDA.BLAS;
using GASS.CUDA.Types;
using Quasar.Computations.Math;
using ComponentModel = System.ComponentModel;

namespace Quasar.Computations.Runtime
{
    #region Module 'BLAS'
    /// <summary>
    /// The Quasar BLAS module.
    /// </summary>
    public static partial class BLAS
    {
        /// <summary>
        /// Function: blas_amax
        /// 
        /// Determines the smallest index of the element with the maximum
        /// magnitude of the specified input vector, using the cuBLAS/BLAS library.
        /// 
        /// Usage:
        /// : function [index : int] = blas_amax(x)
        /// 
        /// Parameters:
        /// x - the input vector
        /// 
        /// Returns:
        /// index - the index of the element with the maximum magnitude.
        /// 
        /// Notes:
        /// * the function supports both real-valued and complex-valued arguments.
        /// 
        /// See also:
        ///  <blas_amin>
        /// 
        /// </summary>
        [ComponentModel::Category("Linear algebra/BLAS")]
        [ComponentModel::Description(@"Function: blas_amax

Determines the smallest index of the element with the maximum
magnitude of the specified input vector, using the cuBLAS/BLAS library.

Usage:
: function [index : int] = blas_amax(x)

Parameters:
x - the input vector

Returns:
index - the index of the element with the maximum magnitude.

Notes:
* the function supports both real-valued and complex-valued arguments.

See also:
<blas_amin>
")]
        [Function(flags = BuiltInFunctionFlags.Default)]
        public static QValue blas_amax(QValue A)
        {
            // The context returned by EnterFunction supplies what the closures read: the engine,
            // the pin target, the precision flags, the cuBLAS handle and the optional global
            // scheduling queue.
            BLASContext ctx;
            EnterFunction("blas_amax", out ctx);
            // Written from inside the work closure, which captures this variable; it keeps 0 when
            // no branch makes a call, and the final subtraction then yields -1.
            int result = 0;

            // type-check arguments
            CheckMatrixArgAnyDim(ctx, A, 0);
            // BLAS set-up is checked here, before the closure is built or queued, since every
            // branch inside it uses ctx.blas.CublasHandle.
            ctx.CheckInitBLAS();

            // call the function
            if (A.type == QValue.Types.QVT_MATRIX)
            {
                Matrix mA = (Matrix)A;
                // The cuBLAS call is wrapped in a closure so the same code can run at once or be
                // handed to the queue; the matrix is pinned only when the closure actually runs.
                Func<QValue> work = () =>
                {
                    // The using blocks dispose the pin and then the command, in that order, after
                    // the native call has returned.
                    using (ICommand cmd = ctx.engine.CreateCommand())
                    {
                        // Read mode makes the matrix available on ctx.target for the device
                        // pointer taken below and declares that the call does not modify it.
                        using (IPin pA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
                        {
                            cmd.Add(pA);

                            // The device is selected and the cuBLAS handle is bound to the
                            // command's stream before the call, so the cuBLAS work is queued on
                            // that stream in order with the command's other device work.
                            ctx.Select();
                            ctx.SetStream(GetStream(cmd));
                            // Only the single- and double-precision flags are handled; with
                            // neither set no native call is made and result stays 0.
                            if (ctx.isSinglePrecision)
                            {
                                int i = 0;
                                // BeginLibCall and EndLibCall bracket the native call, naming the
                                // library and the entry point used, so the command can record it.
                                cmd.BeginLibCall("cuBLAS", "cublasIsamax_v2");
                                // The whole matrix is passed as one vector: the count is numel
                                // narrowed to int, since cuBLAS takes an int count, and the stride
                                // is 1, so every stored element is visited regardless of shape.
                                // CheckError receives the returned status.
                                CheckError(CudaBlasNativeMethods.cublasIsamax_v2(ctx.blas.CublasHandle, mA.numel.LongToInt(), GetCUDAPointer(pA), 1, out i));
                                cmd.EndLibCall();
                                // cuBLAS reports a 1-based position, which is kept as is until the
                                // method returns.
                                result = i;
                            }
                            else if (ctx.isDoublePrecision)
                            {
                                int i = 0;
                                cmd.BeginLibCall("cuBLAS", "cublasIdamax_v2");
                                CheckError(CudaBlasNativeMethods.cublasIdamax_v2(ctx.blas.CublasHandle, mA.numel.LongToInt(), GetCUDAPointer(pA), 1, out i));
                                cmd.EndLibCall();
                                result = i;
                            }
                        }
                    }

                    // The index travels through the captured result variable, not through the
                    // closure's return value, so Empty is returned here.
                    return QValue.Empty;
                };
                // Without a global queue the closure runs synchronously. With one,
                // LaunchImmediately receives A in Read mode and its return value is ignored,
                // because result is read right after the call.
                if (ctx.globalSchedulingQueue == null)
                    work();
                else
                    ctx.globalSchedulingQueue.LaunchImmediately(ctx.engine, new QValue[] { A }, new ReadWriteModes[] { ReadWriteModes.Read }, work);
            }
            else if (A.type == QValue.Types.QVT_COMPLEXMATRIX)
            {
                // The complex branch mirrors the real one; only the cast and the c/z entry points
                // differ.
                ComplexMatrix mA = (ComplexMatrix)A;
                Func<QValue> work = () =>
                {
                    using (ICommand cmd = ctx.engine.CreateCommand())
                    {
                        using (IPin pA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
                        {
                            cmd.Add(pA);

                            ctx.Select();
                            ctx.SetStream(GetStream(cmd));
                            if (ctx.isSinglePrecision)
                            {
                                int i = 0;
                                cmd.BeginLibCall("cuBLAS", "cublasIcamax_v2");
                                // For complex vectors cuBLAS ranks elements by |Re|+|Im|, not by
                                // modulus, so 3+4i (score 7) outranks 6 (score 6).
                                CheckError(CudaBlasNativeMethods.cublasIcamax_v2(ctx.blas.CublasHandle, mA.numel.LongToInt(), GetCUDAPointer(pA), 1, out i));
                                cmd.EndLibCall();
                                result = i;
                            }
                            else if (ctx.isDoublePrecision)
                            {
                                int i = 0;
                                cmd.BeginLibCall("cuBLAS", "cublasIzamax_v2");
                                CheckError(CudaBlasNativeMethods.cublasIzamax_v2(ctx.blas.CublasHandle, mA.numel.LongToInt(), GetCUDAPointer(pA), 1, out i));
                                cmd.EndLibCall();
                                result = i;
                            }
                        }
                    }

                    return QValue.Empty;
                };
                if (ctx.globalSchedulingQueue == null)
                    work();
                else
                    ctx.globalSchedulingQueue.LaunchImmediately(ctx.engine, new QValue[] { A }, new ReadWriteModes[] { ReadWriteModes.Read }, work);
            }

            // Converts the 1-based position to the 0-based index that is returned: if the largest
            // magnitude is in the third element, cuBLAS gives 3 and the method returns 2.
            return result - 1;
        }

        /// <summary>
        /// Function: blas_amin
        /// 
        /// Determines the smallest index of the element with the minimum
        /// magnitude of the specified input vector using the cuBLAS/BLAS library.
        /// 
        /// Usage:
        /// : function [index : int] = blas_amin(x)
        /// 
        /// Parameters:
        /// x - the input vector
        /// 
        /// Returns:
        /// index - the index of the element with the minimum magnitude.
        /// 
        /// Notes:
        /// * the function supports both real-valued and complex-valued arguments.
        /// 
        /// See also:
        ///  <blas_amax>
        /// 
        /// </summary>
        [ComponentModel::Category("Linear algebra/BLAS")]
        [ComponentModel::Description(@"Function: blas_amin

Determines the smallest index of the element with the minimum
magnitude of the specified input vector using the cuBLAS/BLAS library.

Usage:
: function [index : int] = blas_amin(x)

Parameters:
x - the input vector

Returns:
index - the index of the element with the minimum magnitude.

Notes:
* the function supports both real-valued and complex-valued arguments.

See also:
<blas_amax>
")]
        [Function(flags = BuiltInFunctionFlags.Default)]
        public static QValue blas_amin(QValue A)
        {
            BLASContext ctx;
            EnterFunction("blas_amin", out ctx);
            // Holds the 1-based position written by the closure; the default of 0 becomes -1 on
            // return if no call ran.
            int result = 0;

            // type-check arguments
            CheckMatrixArgAnyDim(ctx, A, 0);
            ctx.CheckInitBLAS();

            // call the function
            if (A.type == QValue.Types.QVT_MATRIX)
            {
                Matrix mA = (Matrix)A;
                // Same pattern as blas_amax, using the amin entry points; the closure writes into
                // the captured result rather than returning it.
                Func<QValue> work = () =>
                {
                    using (ICommand cmd = ctx.engine.CreateCommand())
                    {
                        using (IPin pA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
                        {
                            cmd.Add(pA);

                            ctx.Select();
                            ctx.SetStream(GetStream(cmd));
                            if (ctx.isSinglePrecision)
                            {
                                int i = 0;
                                cmd.BeginLibCall("cuBLAS", "cublasIsamin_v2");
                                // Searches numel elements at stride 1 and writes the 1-based
                                // position of the smallest magnitude into i.
                                CheckError(CudaBlasNativeMethods.cublasIsamin_v2(ctx.blas.CublasHandle, mA.numel.LongToInt(), GetCUDAPointer(pA), 1, out i));
                                cmd.EndLibCall();
                                result = i;
                            }
                            else if (ctx.isDoublePrecision)
                            {
                                int i = 0;
                                cmd.BeginLibCall("cuBLAS", "cublasIdamin_v2");
                                CheckError(CudaBlasNativeMethods.cublasIdamin_v2(ctx.blas.CublasHandle, mA.numel.LongToInt(), GetCUDAPointer(pA), 1, out i));
                                cmd.EndLibCall();
                                result = i;
                            }
                        }
                    }

                    return QValue.Empty;
                };
                // As in blas_amax, the queue's return value is discarded, and result is read after
                // LaunchImmediately returns.
                if (ctx.globalSchedulingQueue == null)
                    work();
                else
                    ctx.globalSchedulingQueue.LaunchImmediately(ctx.engine, new QValue[] { A }, new ReadWriteModes[] { ReadWriteModes.Read }, work);
            }
            else if (A.type == QValue.Types.QVT_COMPLEXMATRIX)
            {
                ComplexMatrix mA = (ComplexMatrix)A;
                Func<QValue> work = () =>
                {
                    using (ICommand cmd = ctx.engine.CreateCommand())
                    {
                        using (IPin pA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
                        {
                            cmd.Add(pA);

                            ctx.Select();
                            ctx.SetStream(GetStream(cmd));
                            if (ctx.isSinglePrecision)
                            {
                                int i = 0;
                                cmd.BeginLibCall("cuBLAS", "cublasIcamin_v2");
                                // Complex elements are ranked by |Re|+|Im|, the measure cuBLAS
                                // uses for the c/z variants, so 1+1i (score 2) counts as smaller
                                // than -3 (score 3).
                                CheckError(CudaBlasNativeMethods.cublasIcamin_v2(ctx.blas.CublasHandle, mA.numel.LongToInt(), GetCUDAPointer(pA), 1, out i));
                                cmd.EndLibCall();
                                result = i;
                            }
                            else if (ctx.isDoublePrecision)
                            {
                                int i = 0;
                                cmd.BeginLibCall("cuBLAS", "cublasIzamin_v2");
                                CheckError(CudaBlasNativeMethods.cublasIzamin_v2(ctx.blas.CublasHandle, mA.numel.LongToInt(), GetCUDAPointer(pA), 1, out i));
                                cmd.EndLibCall();
                                result = i;
                            }
                        }
                    }

                    return QValue.Empty;
                };
                if (ctx.globalSchedulingQueue == null)
                    work();
                else
                    ctx.globalSchedulingQueue.LaunchImmediately(ctx.engine, new QValue[] { A }, new ReadWriteModes[] { ReadWriteModes.Read }, work);
            }

            // Example: for x = [4, -1, 2] cuBLAS returns 2 for the element -1, and the method
            // returns 1.
            return result - 1;
        }


        /// <summary>
        /// Function: blas_asum
        /// 
        /// Calculates the sum of the absolute values of the input matrix,
        /// using the cuBLAS/BLAS library
        /// 
        /// Usage:
        /// : function [asum] = blas_asum(A)
        /// 
        /// Parameters:
        /// A - the input matrix
        /// 
        /// Returns:
        /// asum - the sum of the absolute values of A (sum(abs(A)))
        /// 
        /// Notes:
        /// * the function supports both real-valued and complex-valued arguments.
        /// In case of complex-valued arguments, the function returns the sum of the
        /// absolute values of the real and imaginary parts of the elements of A
        /// (\sum_{i=0..n-1} |Re(A_i)|+|Im(A_i)|).
        /// 
        /// See also:
        ///  <blas_nrm2>
        /// 
        /// </summary>
        [ComponentModel::Category("Linear algebra/BLAS")]
        [ComponentModel::Description(@"Function: blas_asum

Calculates the sum of the absolute values of the input matrix,
using the cuBLAS/BLAS library

Usage:
: function [asum] = blas_asum(A)

Parameters:
A - the input matrix

Returns:
asum - the sum of the absolute values of A (sum(abs(A)))

Notes:
* the function supports both real-valued and complex-valued arguments.
For complex-valued arguments, the function returns the sum of the
absolute values of the real and imaginary parts of the elements of A
(\sum_{i=0..n-1} |Re(A_i)|+|Im(A_i)|).

See also:
<blas_nrm2>
")]
        [Function(flags = BuiltInFunctionFlags.Default)]
        public static QValue blas_asum(QValue A)
        {
            BLASContext ctx;
            EnterFunction("blas_asum", out ctx);
            // Receives the sum either from work() or from the queue's return value; it stays Empty
            // when A is neither matrix type or no precision flag is set.
            QValue fResult = QValue.Empty;
            // These locals are captured by the closures and passed by ref, so the native call
            // writes the scalar result straight into them.
            float fResultVal = 0f;
            double dResultVal = 0d;

            // type-check arguments
            CheckMatrixArgAnyDim(ctx, A, 0);
            ctx.CheckInitBLAS();

            // call the function
            if (A.type == QValue.Types.QVT_MATRIX)
            {
                Matrix mA = (Matrix)A;
                // Unlike the index functions, this closure returns the sum, and the caller takes
                // the value from work() or from LaunchImmediately.
                Func<QValue> work = () =>
                {
                    using (ICommand cmd = ctx.engine.CreateCommand())
                    {
                        using (IPin pA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
                        {
                            cmd.Add(pA);

                            ctx.Select();
                            ctx.SetStream(GetStream(cmd));
                            if (ctx.isSinglePrecision)
                            {
                                cmd.BeginLibCall("cuBLAS", "cublasSasum_v2");
                                // Sums |x_i| over all numel elements at stride 1; for example [1,
                                // -2, 3] gives 6.
                                CheckError(CudaBlasNativeMethods.cublasSasum_v2(ctx.blas.CublasHandle, mA.numel.LongToInt(), GetCUDAPointer(pA), 1, ref fResultVal));
                                cmd.EndLibCall();
                                // The float result is turned into a QValue on assignment, so the
                                // returned value carries single precision.
                                fResult = fResultVal;
                            }
                            else if (ctx.isDoublePrecision)
                            {
                                cmd.BeginLibCall("cuBLAS", "cublasDasum_v2");
                                CheckError(CudaBlasNativeMethods.cublasDasum_v2(ctx.blas.CublasHandle, mA.numel.LongToInt(), GetCUDAPointer(pA), 1, ref dResultVal));
                                cmd.EndLibCall();
                                fResult = dResultVal;
                            }
                        }
                    }

                    return fResult;
                };
                // Both paths assign fResult from the closure's return, so the queue's result is
                // used and the capture is not the only carrier of the sum.
                if (ctx.globalSchedulingQueue == null)
                    fResult = work();
                else
                    fResult = ctx.globalSchedulingQueue.LaunchImmediately(ctx.engine, new QValue[] { A }, new ReadWriteModes[] { ReadWriteModes.Read }, work);
            }
            else if (A.type == QValue.Types.QVT_COMPLEXMATRIX)
            {
                ComplexMatrix mA = (ComplexMatrix)A;
                Func<QValue> work = () =>
                {
                    using (ICommand cmd = ctx.engine.CreateCommand())
                    {
                        using (IPin pA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
                        {
                            cmd.Add(pA);

                            ctx.Select();
                            ctx.SetStream(GetStream(cmd));
                            if (ctx.isSinglePrecision)
                            {
                                cmd.BeginLibCall("cuBLAS", "cublasScasum_v2");
                                // Scasum adds |Re|+|Im| per element: for [3+4i] the result is 7,
                                // not the modulus 5.
                                CheckError(CudaBlasNativeMethods.cublasScasum_v2(ctx.blas.CublasHandle, mA.numel.LongToInt(), GetCUDAPointer(pA), 1, ref fResultVal));
                                cmd.EndLibCall();
                                fResult = fResultVal;
                            }
                            else if (ctx.isDoublePrecision)
                            {
                                cmd.BeginLibCall("cuBLAS", "cublasDzasum_v2");
                                CheckError(CudaBlasNativeMethods.cublasDzasum_v2(ctx.blas.CublasHandle, mA.numel.LongToInt(), GetCUDAPointer(pA), 1, ref dResultVal));
                                cmd.EndLibCall();
                                fResult = dResultVal;
                            }
                        }
                    }

                    return fResult;
                };
                if (ctx.globalSchedulingQueue == null)
                    fResult = work();
                else
                    fResult = ctx.globalSchedulingQueue.LaunchImmediately(ctx.engine, new QValue[] { A }, new ReadWriteModes[] { ReadWriteModes.Read }, work);
            }

            return fResult;
        }



        /// <summary>
        /// Function: blas_axpy
        /// 
        /// Calculates the matrix scaling and addition operation using the
        /// cuBLAS/BLAS library:
        /// : Y = alpha * X + Y
        /// 
        /// Usage:
        /// : function [] = blas_axpy(X, Y, alpha)
        /// 
        /// Parameters:
        /// X - the input matrix
        /// Y - the output matrix
        /// alpha - the scaling factor (a scalar number)
        /// 
        /// Notes:
        /// * the function supports both real-valued and complex-valued arguments,
        /// however real-valued and complex-valued arguments should not be mixed within
        /// one function call.
        /// </summary>
        [ComponentModel::Category("Linear algebra/BLAS")]
        [ComponentModel::Description(@"Function: blas_axpy

Calculates the matrix scaling and addition operation using the
cuBLAS/BLAS library:
: Y = alpha * X + Y

Usage:
: function [] = blas_axpy(X, Y, alpha)

Parameters:
X - the input matrix
Y - the output matrix
alpha - the scaling factor (a scalar number)

Notes:
* the function supports both real-valued and complex-valued arguments,
however real-valued and complex-valued arguments should not be mixed within
one function call.
")]
        [Function(flags = BuiltInFunctionFlags.HasSideEffects | BuiltInFunctionFlags.SupportsReorderedScheduling)]
        public static QValue blas_axpy(QValue X, QValue Y, QValue alpha)
        {
            BLASContext ctx;
            EnterFunction("blas_axpy", out ctx);

            // type-check arguments
            CheckMatrixArgAnyDim(ctx, X, 0);
            CheckMatrixArgAnyDim(ctx, Y, 1);
            // The check on X and Y together decides both how alpha is parsed and which branch
            // runs; that branch casts both matrices to the same type.
            bool isComplex = CheckComplexMatrixArg(ctx, X, Y);
            // Both alpha forms are declared because the closures capture them; CheckScalarVal
            // fills only the one that matches isComplex.
            double dAlpha = 0;
            cuDoubleComplex zAlpha = new cuDoubleComplex();
            if (!isComplex)
                CheckScalarVal(ctx, alpha, 2, out dAlpha);
            else
                CheckScalarVal(ctx, alpha, 2, out zAlpha);
            ctx.CheckInitBLAS();

            // call the function
            if (!isComplex)
            {
                Matrix mX = (Matrix)X, mY = (Matrix)Y;
                // Dimensions must agree entry by entry before any work is built: a 2x3 X needs a
                // 2x3 Y, and a 3x2 Y fails. The call can then treat both as vectors of mX.numel
                // elements.
                CheckDimensions(ctx, Enumerable.SequenceEqual(mX.dims, mY.dims));
                Func<QValue> work = () =>
                {
                    using (ICommand cmd = ctx.engine.CreateCommand())
                    {
                        // X is pinned for reading and Y for read-write, because axpy reads Y's old
                        // values and overwrites them with alpha*X + Y.
                        using (IPin pX = ctx.engine.PinObject(mX, ctx.target, ReadWriteModes.Read))
                        using (IPin pY = ctx.engine.PinObject(mY, ctx.target, ReadWriteModes.ReadWrite))
                        {
                            cmd.Add(pX);
                            cmd.Add(pY);

                            ctx.Select();
                            ctx.SetStream(GetStream(cmd));
                            if (ctx.isSinglePrecision)
                            {
                                // In single precision the double alpha is narrowed to float, so
                                // any part of alpha finer than float resolution is lost.
                                float alpha1f = (float)dAlpha;
                                cmd.BeginLibCall("cuBLAS", "cublasSaxpy_v2");
                                // Example: X = [1, 2], Y = [10, 20] and alpha = 3 leave Y = [13,
                                // 26].
                                CheckError(CudaBlasNativeMethods.cublasSaxpy_v2(ctx.blas.CublasHandle, mX.numel.LongToInt(), ref alpha1f, GetCUDAPointer(pX), 1, GetCUDAPointer(pY), 1));
                                cmd.EndLibCall();
                            }
                            else
                            {
                                // Any precision other than single takes this double-precision
                                // path, whereas blas_amax tests isDoublePrecision explicitly.
                                cmd.BeginLibCall("cuBLAS", "cublasDaxpy_v2");
                                CheckError(CudaBlasNativeMethods.cublasDaxpy_v2(ctx.blas.CublasHandle, mX.numel.LongToInt(), ref dAlpha, GetCUDAPointer(pX), 1, GetCUDAPointer(pY), 1));
                                cmd.EndLibCall();
                            }
                        }
                    }
                    return QValue.Empty;
                };
                // Nothing is returned, so the work goes to Schedule rather than LaunchImmediately;
                // the listed modes (X Read, Y ReadWrite) tell the queue how each matrix is
                // accessed.
                if (ctx.globalSchedulingQueue == null)
                    work();
                else
                    ctx.globalSchedulingQueue.Schedule(ctx.engine, new QValue[] { mX, mY }, new ReadWriteModes[] { ReadWriteModes.Read, ReadWriteModes.ReadWrite }, work);
            }
            else
            {
                ComplexMatrix mX = (ComplexMatrix)X, mY = (ComplexMatrix)Y;
                CheckDimensions(ctx, Enumerable.SequenceEqual(mX.dims, mY.dims));
                Func<QValue> work = () =>
                {
                    using (ICommand cmd = ctx.engine.CreateCommand())
                    {
                        using (IPin pX = ctx.engine.PinObject(mX, ctx.target, ReadWriteModes.Read))
                        using (IPin pY = ctx.engine.PinObject(mY, ctx.target, ReadWriteModes.ReadWrite))
                        {
                            cmd.Add(pX);
                            cmd.Add(pY);

                            ctx.Select();
                            ctx.SetStream(GetStream(cmd));
                            if (ctx.isSinglePrecision)
                            {
                                // ToFloatComplex narrows the double-precision complex alpha for
                                // the C entry point; the Z path passes zAlpha unchanged.
                                cuFloatComplex alpha1f = ToFloatComplex(zAlpha);
                                cmd.BeginLibCall("cuBLAS", "cublasCaxpy_v2");
                                CheckError(CudaBlasNativeMethods.cublasCaxpy_v2(ctx.blas.CublasHandle, mX.numel.LongToInt(), ref alpha1f, GetCUDAPointer(pX), 1, GetCUDAPointer(pY), 1));
                                cmd.EndLibCall();
                            }
                            else
                            {
                                cmd.BeginLibCall("cuBLAS", "cublasZaxpy_v2");
                                CheckError(CudaBlasNativeMethods.cublasZaxpy_v2(ctx.blas.CublasHandle, mX.numel.LongToInt(), ref zAlpha, GetCUDAPointer(pX), 1, GetCUDAPointer(pY), 1));
                                cmd.EndLibCall();
                            }
                        }
                    }

                    return QValue.Empty;
                };
                if (ctx.globalSchedulingQueue == null)
                    work();
                else
                    ctx.globalSchedulingQueue.Schedule(ctx.engine, new QValue[] { mX, mY }, new ReadWriteModes[] { ReadWriteModes.Read, ReadWriteModes.ReadWrite }, work);
            }

            // Returns Empty; the update shows up in Y once the work has run, which with a queue
            // can be after this return.
            return QValue.Empty;
        }

        /// <summary>
        /// Function: blas_scal
        /// 
        /// Scales the matrix X using the cuBLAS/BLAS library:
        /// : X = X * alpha
        /// 
        /// Usage:
        /// : function [] = blas_scal(X, alpha)
        /// 
        /// Parameters:
        /// X - the input matrix
        /// alpha - the scaling factor (a scalar number)
        /// 
        /// Notes:
        /// * the function supports both real-valued and complex-valued arguments,
        /// however real-valued and complex-valued arguments should not be mixed within
        /// one function call.
        /// </summary>
        [ComponentModel::Category("Linear algebra/BLAS")]
        [ComponentModel::Description(@"Function: blas_scal

Scales the matrix X using the cuBLAS/BLAS library:
: X = X * alpha

Usage:
: function [] = blas_scal(X, alpha)

Parameters:
X - the input matrix
alpha - the scaling factor (a scalar number)

Notes:
* the function supports both real-valued and complex-valued arguments,
however real-valued and complex-valued arguments should not be mixed within
one function call.
")]
        [Function(flags = BuiltInFunctionFlags.HasSideEffects | BuiltInFunctionFlags.SupportsReorderedScheduling)]
        public static QValue blas_scal(QValue Y, QValue alpha)
        {
            BLASContext ctx;
            EnterFunction("blas_scal", out ctx);

            // type-check arguments
            CheckMatrixArgAnyDim(ctx, Y, 0);
            // Only Y is checked, and the result picks the parser for alpha: a real matrix takes a
            // real scalar, a complex matrix a complex one.
            bool isComplex = CheckComplexMatrixArg(ctx, Y);
            double dAlpha = 0;
            cuDoubleComplex zAlpha = new cuDoubleComplex();
            if (!isComplex)
                CheckScalarVal(ctx, alpha, 1, out dAlpha);
            else
                CheckScalarVal(ctx, alpha, 1, out zAlpha);
            ctx.CheckInitBLAS();

            // call the function
            if (!isComplex)
            {
                Matrix mY = (Matrix)Y;
                Func<QValue> work = () =>
                {
                    using (ICommand cmd = ctx.engine.CreateCommand())
                    {
                        // ReadWrite mode because scal reads each element and writes the scaled
                        // value back in place.
                        using (IPin pY = ctx.engine.PinObject(mY, ctx.target, ReadWriteModes.ReadWrite))
                        {
                            cmd.Add(pY);

                            ctx.Select();
                            ctx.SetStream(GetStream(cmd));
                            if (ctx.isSinglePrecision)
                            {
                                // The real factor is narrowed to float for the S entry point; the
                                // D path passes dAlpha unchanged.
                                float alpha1f = (float)dAlpha;
                                cmd.BeginLibCall("cuBLAS", "cublasSscal_v2");
                                // Scales all numel elements at stride 1 in place; for example [1,
                                // -2] with alpha 0.5 becomes [0.5, -1].
                                CheckError(CudaBlasNativeMethods.cublasSscal_v2(ctx.blas.CublasHandle, mY.numel.LongToInt(), ref alpha1f, GetCUDAPointer(pY), 1));
                                cmd.EndLibCall();
                            }
                            else
                            {
                                cmd.BeginLibCall("cuBLAS", "cublasDscal_v2");
                                CheckError(CudaBlasNativeMethods.cublasDscal_v2(ctx.blas.CublasHandle, mY.numel.LongToInt(), ref dAlpha, GetCUDAPointer(pY), 1));
                                cmd.EndLibCall();
                            }

                        }
                    }
                    return QValue.Empty;
                };
                // Scheduled with Y as the only operand, in ReadWrite mode; without a queue the
                // scaling is finished before the method returns.
                if (ctx.globalSchedulingQueue == null)
                    work();
                else
                    ctx.globalSchedulingQueue.Schedule(ctx.engine, new QValue[] { mY }, new ReadWriteModes[] { ReadWriteModes.ReadWrite }, work);
            }
            else
            {
                ComplexMatrix mY = (ComplexMatrix)Y;
                Func<QValue> work = () =>
                {
                    using (ICommand cmd = ctx.engine.CreateCommand())
                    {
                        using (IPin pY = ctx.engine.PinObject(mY, ctx.target, ReadWriteModes.ReadWrite))
                        {
                            cmd.Add(pY);

                            ctx.Select();
                            ctx.SetStream(GetStream(cmd));
                            if (ctx.isSinglePrecision)
                            {
                                cuFloatComplex alpha1f = ToFloatComplex(zAlpha);
                                cmd.BeginLibCall("cuBLAS", "cublasCscal_v2");
                                // Each complex element is multiplied by the complex factor; for
                                // example 1+i times i gives -1+i.
                                CheckError(CudaBlasNativeMethods.cublasCscal_v2(ctx.blas.CublasHandle, mY.numel.LongToInt(), ref alpha1f, GetCUDAPointer(pY), 1));
                                cmd.EndLibCall();
                            }
                            else
                            {
                                cmd.BeginLibCall("cuBLAS", "cublasZscal_v2");
                                CheckError(CudaBlasNativeMethods.cublasZscal_v2(ctx.blas.CublasHandle, mY.numel.LongToInt(), ref zAlpha, GetCUDAPointer(pY), 1));
                                cmd.EndLibCall();
                            }
                        }
                    }

                    return QValue.Empty;
                };
                if (ctx.globalSchedulingQueue == null)
                    work();
                else
                    ctx.globalSchedulingQueue.Schedule(ctx.engine, new QValue[] { mY }, new ReadWriteModes[] { ReadWriteModes.ReadWrite }, work);
            }

            return QValue.Empty;
        }


        /// <summary>
        /// Function: blas_dot
        /// 
        /// Calculates the dot-product of two vectors or matrices using the
        /// cuBLAS/BLAS library:
        /// : y = sum(A.*conj(B))
        /// 
        /// Usage:
        /// : function [y] = blas_dot(A, B)
        /// 
        /// Parameters:
        /// A - the input matrix A
        /// B - the input matrix B
        /// 
        /// Returns:
        /// y - the resulting dot-product (a real-valued scalar number)
        /// 
        /// Notes:
        /// * the matrices A and B should have the same dimensions, otherwise an error
        /// is generated.
        /// * the function supports both real-valued and complex-valued arguments,
        /// however real-valued and complex-valued arguments should not be mixed within
        /// one function call.
        /// * for complex-valued matrices, the conjugate of the elements is used for B, so
        /// that the result y is real-valued.
        /// </summary>
        [ComponentModel::Category("Linear algebra/BLAS")]
        [ComponentModel::Description(@"Function: blas_dot

Calculates the dot-product of two vectors or matrices using the
cuBLAS/BLAS library:
: y = sum(A.*conj(B))

Usage:
: function [y] = blas_dot(A, B)

Parameters:
A - the input matrix A
B - the input matrix B

Returns:
y - the resulting dot-product (a real-valued scalar number)

Notes:
* the matrices A and B should have the same dimensions, otherwise an error
is generated.
* the function supports both real-valued and complex-valued arguments,
however real-valued and complex-valued arguments should not be mixed within
one function call.
* for complex-valued matrices, the conjugate of the elements is used for B, so
that the result y is real-valued.
")]
        [Function(flags = BuiltInFunctionFlags.Default)]
        public static QValue blas_dot(QValue A, QValue B)
        {
            BLASContext ctx;
            EnterFunction("blas_dot", out ctx);
            // Collects the scalar product; it stays Empty if no precision flag is set.
            QValue Y = QValue.Empty;
            // Both operands must pass the vector check; after that they are compared only as flat
            // sequences of elements.
            CheckVectorArg(ctx, A, 0);
            CheckVectorArg(ctx, B, 1);
            // The operands must hold the same number of elements and must both be real matrices or
            // both not. So a 1x4 A may pair with a 4x1 B, but not with a 1x5 B.
            CheckDimensions(ctx, (CoreLibrary.numel(A) == CoreLibrary.numel(B)) &&
                ((A.type == QValue.Types.QVT_MATRIX) == (B.type == QValue.Types.QVT_MATRIX)));
            // isComplex selects the branch; the casts there rely on both operands being of the
            // same kind, which the check above requires.
            bool isComplex = CheckComplexMatrixArg(ctx, A, B);
            ctx.CheckInitBLAS();

            // call the function
            if (!isComplex)
            {
                Matrix mA = (Matrix)A, mB = (Matrix)B;
                // Declared inside the real branch and captured by its closure, which passes them
                // by ref to receive the result.
                float fResultVal = 0f;
                double dResultVal = 0d;
                Func<QValue> work = () =>
                {
                    using (ICommand cmd = ctx.engine.CreateCommand())
                    {
                        using (IPin pA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
                        using (IPin pB = ctx.engine.PinObject(mB, ctx.target, ReadWriteModes.Read))
                        {
                            cmd.Add(pA);
                            cmd.Add(pB);

                            ctx.Select();
                            ctx.SetStream(GetStream(cmd));
                            if (ctx.isSinglePrecision)
                            {
                                cmd.BeginLibCall("cuBLAS", "cublasSdot_v2");
                                // Sums A_i*B_i over numel elements at stride 1; for example [1, 2,
                                // 3] and [4, 5, 6] give 32.
                                CheckError(CudaBlasNativeMethods.cublasSdot_v2(ctx.blas.CublasHandle, mA.numel.LongToInt(), GetCUDAPointer(pA), 1, GetCUDAPointer(pB), 1, ref fResultVal));
                                cmd.EndLibCall();
                                Y = fResultVal;
                            }
                            else if (ctx.isDoublePrecision)
                            {
                                cmd.BeginLibCall("cuBLAS", "cublasDdot_v2");
                                CheckError(CudaBlasNativeMethods.cublasDdot_v2(ctx.blas.CublasHandle, mA.numel.LongToInt(), GetCUDAPointer(pA), 1, GetCUDAPointer(pB), 1, ref dResultVal));
                                cmd.EndLibCall();
                                Y = dResultVal;
                            }
                        }
                    }

                    return Y;
                };
                if (ctx.globalSchedulingQueue == null)
                    Y = work();
                else
                    Y = ctx.globalSchedulingQueue.LaunchImmediately(ctx.engine, new QValue[] { A, B }, new ReadWriteModes[] { ReadWriteModes.Read, ReadWriteModes.Read }, work);
            }
            else
            {
                ComplexMatrix mA = (ComplexMatrix)A, mB = (ComplexMatrix)B;
                Func<QValue> work = () =>
                {
                    using (ICommand cmd = ctx.engine.CreateCommand())
                    {
                        using (IPin pA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
                        using (IPin pB = ctx.engine.PinObject(mB, ctx.target, ReadWriteModes.Read))
                        {
                            cmd.Add(pA);
                            cmd.Add(pB);

                            ctx.Select();
                            ctx.SetStream(GetStream(cmd));
                            if (ctx.isSinglePrecision)
                            {
                                cuFloatComplex fResultVal;
                                cmd.BeginLibCall("cuBLAS", "cublasCdotc_v2");
                                // The c-suffixed routine conjugates its first vector, here A, so
                                // it sums conj(A_i)*B_i. The real part of that equals the real
                                // part of sum(A.*conj(B)), and only the real part is kept.
                                CheckError(CudaBlasNativeMethods.cublasCdotc_v2(ctx.blas.CublasHandle, mA.numel.LongToInt(), GetCUDAPointer(pA), 1, GetCUDAPointer(pB), 1, out fResultVal));
                                cmd.EndLibCall();
                                // The imaginary part is dropped: for A = [1+2i] and B = [3+4i] the
                                // routine yields 11-2i, and Y becomes 11.
                                Y = fResultVal.real;
                            }
                            else if (ctx.isDoublePrecision)
                            {
                                cuDoubleComplex dResultVal;
                                cmd.BeginLibCall("cuBLAS", "cublasZdotc_v2");
                                CheckError(CudaBlasNativeMethods.cublasZdotc_v2(ctx.blas.CublasHandle, mA.numel.LongToInt(), GetCUDAPointer(pA), 1, GetCUDAPointer(pB), 1, out dResultVal));
                                cmd.EndLibCall();
                                Y = dResultVal.real;
                            }
                        }
                    }

                    return Y;
                };
                // As in the real branch, both operands are declared Read, and the value comes back
                // through LaunchImmediately's return.
                if (ctx.globalSchedulingQueue == null)
                    Y = work();
                else
                    Y = ctx.globalSchedulingQueue.LaunchImmediately(ctx.engine, new QValue[] { A, B }, new ReadWriteModes[] { ReadWriteModes.Read, ReadWriteModes.Read }, work);
            }


            return Y;
        }


        /// <summary>
        /// Function: blas_nrm2
        /// 
        /// Calculates the Euclidean norm of the vector (or matrix) A, using the
        /// cuBLAS/BLAS library:
        /// : y = sqrt(sum(abs(A).^2))
        /// In case of a matrix, the Euclidean norm is calculated over all elements of the
        /// matrix.
        /// 
        /// Usage:
        /// : function y = blas_nrm2(A)
        /// 
        /// Parameters:
        /// A - the input vector (or matrix)
        /// 
        /// Returns:
        /// y - the Euclidean norm of A
        /// </summary>
        [ComponentModel::Category("Linear algebra/BLAS")]
        [ComponentModel::Description(@"Function: blas_nrm2

Calculates the Euclidean norm of the vector (or matrix) A, using the
cuBLAS/BLAS library:
: y = sqrt(sum(abs(A).^2))
In case of a matrix, the Euclidean norm is calculated over all elements of the
matrix.

Usage:
: function y = blas_nrm2(A)

Parameters:
A - the input vector (or matrix)

Returns:
y - the Euclidean norm of A
")]
        [Function(flags = BuiltInFunctionFlags.Default)]
        public static QValue blas_nrm2(QValue A)
        {
            BLASContext ctx;
            EnterFunction("blas_nrm2", out ctx);
            QValue Y = QValue.Empty;
            // A must pass the vector check; the norm is then taken over all numel elements as one
            // vector.
            CheckVectorArg(ctx, A, 0);
            // Chooses between the real and the complex branch; a complex input still gives a
            // real-valued norm.
            bool isComplex = CheckComplexMatrixArg(ctx, A);
            // Shared by the closures of both branches and written by ref from the native call.
            float fResultVal = 0f;
            double dResultVal = 0d;
            ctx.CheckInitBLAS();

            // call the function
            if (!isComplex)
            {
                Matrix mA = (Matrix)A;
                Func<QValue> work = () =>
                {
                    using (ICommand cmd = ctx.engine.CreateCommand())
                    {
                        using (IPin pA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
                        {
                            cmd.Add(pA);

                            ctx.Select();
                            ctx.SetStream(GetStream(cmd));
                            if (ctx.isSinglePrecision)
                            {
                                cmd.BeginLibCall("cuBLAS", "cublasSnrm2_v2");
                                // Euclidean norm over numel elements at stride 1; for example [3,
                                // 4] gives 5.
                                CheckError(CudaBlasNativeMethods.cublasSnrm2_v2(ctx.blas.CublasHandle, mA.numel.LongToInt(), GetCUDAPointer(pA), 1, ref fResultVal));
                                cmd.EndLibCall();
                                Y = fResultVal;
                            }
                            else if (ctx.isDoublePrecision)
                            {
                                cmd.BeginLibCall("cuBLAS", "cublasDnrm2_v2");
                                CheckError(CudaBlasNativeMethods.cublasDnrm2_v2(ctx.blas.CublasHandle, mA.numel.LongToInt(), GetCUDAPointer(pA), 1, ref dResultVal));
                                cmd.EndLibCall();
                                Y = dResultVal;
                            }

                        }
                    }
                    return Y;
                };
                if (ctx.globalSchedulingQueue == null)
                    Y = work();
                else
                    Y = ctx.globalSchedulingQueue.LaunchImmediately(ctx.engine, new QValue[] { A }, new ReadWriteModes[] { ReadWriteModes.Read }, work);
            }
            else
            {
                ComplexMatrix mA = (ComplexMatrix)A;
                Func<QValue> work = () =>
                {
                    using (ICommand cmd = ctx.engine.CreateCommand())
                    {
                        using (IPin pA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
                        {
                            cmd.Add(pA);

                            ctx.Select();
                            ctx.SetStream(GetStream(cmd));
                            if (ctx.isSinglePrecision)
                            {
                                cmd.BeginLibCall("cuBLAS", "cublasScnrm2_v2");
                                // For complex input each element contributes its squared modulus:
                                // [3+4i] gives 5, and [3+4i, 12] gives 13.
                                CheckError(CudaBlasNativeMethods.cublasScnrm2_v2(ctx.blas.CublasHandle, mA.numel.LongToInt(), GetCUDAPointer(pA), 1, ref fResultVal));
                                cmd.EndLibCall();
                                Y = fResultVal;
                            }
                            else if (ctx.isDoublePrecision)
                            {
                                cmd.BeginLibCall("cuBLAS", "cublasDznrm2_v2");
                                CheckError(CudaBlasNativeMethods.cublasDznrm2_v2(ctx.blas.CublasHandle, mA.numel.LongToInt(), GetCUDAPointer(pA), 1, ref dResultVal));
                                cmd.EndLibCall();
                                Y = dResultVal;
                            }
                        }
                    }
                    return Y;
                };
                if (ctx.globalSchedulingQueue == null)
                    Y = work();
                else
                    Y = ctx.globalSchedulingQueue.LaunchImmediately(ctx.engine, new QValue[] { A }, new ReadWriteModes[] { ReadWriteModes.Read }, work);
            }


            return Y;
        }

  
        /// <summary>
        /// Function: blas_geam
        /// 
        /// Calculates the following matrix-matrix addition/transposition using the
        /// cuBLAS/BLAS library:
        /// :C = alpha*op(A) + beta*op(B)
        /// where
        /// : op(A) = At ? transpose(A) : A
        /// : op(B) = Bt ? transpose(B) : B
        /// 
        /// Usage:
        /// : function [Y] = blas_geam(A, B, C, At, Bt, alpha, beta)
        /// 
        /// Parameters:
        /// A - the input matrix A
        /// B - the input matrix B
        /// C - the input/output matrix C
        /// At - boolean indicating whether to transpose A
        /// Bt - boolean indicating whether to transpose B
        /// alpha - a scaling factor for the first term (a scalar number)
        /// beta - a scaling factor for the second term (a scalar number)
        /// 
        /// Returns:
        /// Y - a reference to the result C
        /// 
        /// Notes:
        /// * The dimensions of all matrices should match appropriately for the operation
        /// to complete successfully.
        /// * the function supports both real-valued and complex-valued arguments,
        /// however real-valued and complex-valued arguments should not be mixed within
        /// one function call.
        /// 
        /// See also:
        ///  <blas_gemv>, <blas_gemm>
        /// </summary>
        [ComponentModel::Category("Linear algebra/BLAS")]
        [ComponentModel::Description(@"Function: blas_geam

Calculates the following matrix-matrix addition/transposition using the
cuBLAS/BLAS library:
:C = alpha*op(A) + beta*op(B)
where
: op(A) = At ? transpose(A) : A
: op(B) = Bt ? transpose(B) : B

Usage:
: function [Y] = blas_geam(A, B, C, At, Bt, alpha, beta)

Parameters:
A - the input matrix A
B - the input matrix B
C - the input/output matrix C
At - boolean indicating whether to transpose A
Bt - boolean indicating whether to transpose B
alpha - a scaling factor for the first term (a scalar number)
beta - a scaling factor for the second term (a scalar number)

Returns:
Y - a reference to the result C

Notes:
* The dimensions of all matrices should match appropriately for the operation
to complete successfully.
* the function supports both real-valued and complex-valued arguments,
however real-valued and complex-valued arguments should not be mixed within
one function call.

See also:
<blas_gemv>, <blas_gemm>
")]
        [Function(flags = BuiltInFunctionFlags.HasSideEffects)]
        public static QValue blas_geam(QValue A, QValue B, QValue C, QValue At, QValue Bt, QValue alpha, QValue beta)
        {
            BLASContext ctx;
            EnterFunction("blas_geam", out ctx);
           
            // type-check arguments
            double dAlpha = 0, dBeta = 0;
            // Real and complex forms of both factors are declared; only the pair matching
            // isComplex is filled, and the closures capture them.
            cuDoubleComplex zAlpha = new cuDoubleComplex(), zBeta = new cuDoubleComplex();
            CheckMatrixArg(ctx, A, 0);
            CheckMatrixArg(ctx, B, 1);
            CheckMatrixArg(ctx, C, 2);
            // The transpose flags are stored on the context object, so the closures read ctx.tranA
            // and ctx.tranB when they run, not when they are built.
            CheckBoolVal(ctx, At, 3, out ctx.tranA);
            CheckBoolVal(ctx, Bt, 4, out ctx.tranB);
            // All three matrices are checked together, and the result decides how alpha and beta
            // are parsed and which branch casts them.
            bool isComplex = CheckComplexMatrixArg(ctx, A, B, C);
            if (!isComplex)
            {
                CheckScalarVal(ctx, alpha, 5, out dAlpha);
                CheckScalarVal(ctx, beta, 6, out dBeta);
            }
            else
            {
                CheckScalarVal(ctx, alpha, 5, out zAlpha);
                CheckScalarVal(ctx, beta, 6, out zBeta);
            }
            ctx.CheckInitBLAS();

            // call the function
            QValue retVal;
            if (!isComplex)
            {
                Matrix mA = (Matrix)A, mB = (Matrix)B, mC = (Matrix)C;
                // op(A) and op(B) must have the same shape. Example: a 3x4 A with At true gives a
                // 4x3 op(A), so B must be 4x3 with Bt false, or 3x4 with Bt true.
                CheckDimensions(ctx, ((ctx.tranA) ? mA.dim1 : mA.dim2) == ((ctx.tranB) ? mB.dim1 : mB.dim2) && ((!ctx.tranA) ? mA.dim1 : mA.dim2) == ((!ctx.tranB) ? mB.dim1 : mB.dim2));
                // C must have op(A)'s row count; for the 3x4 A with At true, C.dim1 must be 4.
                CheckDimensions(ctx, ((!ctx.tranA) ? mA.dim1 : mA.dim2) == mC.dim1);
                // C must also have op(A)'s column count; in the same example C.dim2 must be 3, so
                // C is 4x3.
                CheckDimensions(ctx, ((ctx.tranA) ? mA.dim1 : mA.dim2) == mC.dim2);
                Func<QValue> work = () =>
                {
                    using (ICommand cmd = ctx.engine.CreateCommand())
                    {
                        // A and B are only read; the pin for C uses Write mode when beta is zero
                        // and ReadWrite otherwise.
                        using (IPin pA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
                        using (IPin pB = ctx.engine.PinObject(mB, ctx.target, ReadWriteModes.Read))
                        using (IPin pC = ctx.engine.PinObject(mC, ctx.target, ((dBeta == 0.0) ? ReadWriteModes.Write : ReadWriteModes.ReadWrite)))
                        {
                            cmd.Add(pA);
                            cmd.Add(pB);
                            cmd.Add(pC);

                            ctx.Select();
                            ctx.SetStream(GetStream(cmd));
                            if (ctx.isSinglePrecision)
                            {
                                // Both factors are narrowed to float for the S entry point; the D
                                // path passes dAlpha and dBeta unchanged.
                                float alpha1f = (float)dAlpha, beta1f = (float)dBeta;
                                cmd.BeginLibCall("cuBLAS", "cublasSgeam");
                                // The size arguments are A's own dim1 and dim2, and each matrix's
                                // dim2 is passed as its leading dimension, whatever the transpose
                                // flags are.
                                CheckError(CudaBlasNativeMethods.cublasSgeam(ctx.blas.CublasHandle, (ctx.tranA) ? Operation.Transpose : Operation.NonTranspose,
                                    (ctx.tranB) ? Operation.Transpose : Operation.NonTranspose, mA.dim1, mA.dim2,
                                    ref alpha1f, GetCUDAPointer(pA), mA.dim2, ref beta1f, GetCUDAPointer(pB), mB.dim2, GetCUDAPointer(pC), mC.dim2));
                                cmd.EndLibCall();
                            }
                            else
                            {
                                cmd.BeginLibCall("cuBLAS", "cublasDgeam");
                                CheckError(CudaBlasNativeMethods.cublasDgeam(ctx.blas.CublasHandle, (ctx.tranA) ? Operation.Transpose : Operation.NonTranspose,
                                    (ctx.tranB) ? Operation.Transpose : Operation.NonTranspose, mA.dim1, mA.dim2,
                                    ref dAlpha, GetCUDAPointer(pA), mA.dim2, ref dBeta, GetCUDAPointer(pB), mB.dim2, GetCUDAPointer(pC), mC.dim2));
                                cmd.EndLibCall();
                            }
                        }
                    }
                    return QValue.Empty;
                };

                // The queue receives the same mode for C as the pin, computed again from dBeta, so
                // the two expressions must be changed together to stay consistent.
                if (ctx.globalSchedulingQueue == null)
                    work();
                else
                    ctx.globalSchedulingQueue.Schedule(ctx.engine, new QValue[] { mA, mB, mC }, new ReadWriteModes[]
                        { ReadWriteModes.Read, ReadWriteModes.Read, (dBeta == 0.0) ? ReadWriteModes.Write : ReadWriteModes.ReadWrite }, work);
                // C itself is returned as the result, not a copy, so its reference count is raised
                // for this extra holder.
                mC.Addref();
                retVal = mC;
            }
            else
            {
                ComplexMatrix mA = (ComplexMatrix)A, mB = (ComplexMatrix)B, mC = (ComplexMatrix)C;
                CheckDimensions(ctx, ((ctx.tranA) ? mA.dim1 : mA.dim2) == ((ctx.tranB) ? mB.dim1 : mB.dim2) && ((!ctx.tranA) ? mA.dim1 : mA.dim2) == ((!ctx.tranB) ? mB.dim1 : mB.dim2));
                CheckDimensions(ctx, ((!ctx.tranA) ? mA.dim1 : mA.dim2) == mC.dim1);
                CheckDimensions(ctx, ((ctx.tranA) ? mA.dim1 : mA.dim2) == mC.dim2);
                Func<QValue> work = () =>
                {
                    using (ICommand cmd = ctx.engine.CreateCommand())
                    {
                        // For complex factors, C's pin is Write only when both parts of beta are
                        // zero.
                        using (IPin pA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
                        using (IPin pB = ctx.engine.PinObject(mB, ctx.target, ReadWriteModes.Read))
                        using (IPin pC = ctx.engine.PinObject(mC, ctx.target, ((zBeta.real == 0.0 && zBeta.imag == 0.0) ? ReadWriteModes.Write : ReadWriteModes.ReadWrite)))
                        {
                            cmd.Add(pA);
                            cmd.Add(pB);
                            cmd.Add(pC);

                            ctx.Select();
                            ctx.SetStream(GetStream(cmd));
                            if (ctx.isSinglePrecision)
                            {
                                // Both complex factors are narrowed with ToFloatComplex for the C
                                // entry point; the Z path passes zAlpha and zBeta unchanged.
                                cuFloatComplex alpha1f = ToFloatComplex(zAlpha), beta1f = ToFloatComplex(zBeta);
                                cmd.BeginLibCall("cuBLAS", "cublasCgeam");
                                CheckError(CudaBlasNativeMethods.cublasCgeam(ctx.blas.CublasHandle, (ctx.tranA) ? Operation.Transpose : Operation.NonTranspose,
                                    ((ctx.tranB) ? Operation.Transpose : Operation.NonTranspose), mA.dim1, mA.dim2,
                                    ref alpha1f, GetCUDAPointer(pA), mA.dim2, ref beta1f, GetCUDAPointer(pB), mB.dim2, GetCUDAPointer(pC), mC.dim2));
                                cmd.EndLibCall();
                            }
                            else
                            {
                                cmd.BeginLibCall("cuBLAS", "cublasZgeam");
                                CheckError(CudaBlasNativeMethods.cublasZgeam(ctx.blas.CublasHandle, (ctx.tranA) ? Operation.Transpose : Operation.NonTranspose,
                                    (ctx.tranB) ? Operation.Transpose : Operation.NonTranspose, mA.dim1, mA.dim2,
                                    ref zAlpha, GetCUDAPointer(pA), mA.dim2, ref zBeta, GetCUDAPointer(pB), mB.dim2, GetCUDAPointer(pC), mC.dim2));
                                cmd.EndLibCall();
                            }
                        }
                    }
                    return QValue.Empty;
                };

                // The zero test here goes through ToComplex(zBeta) == 0.0, whereas the pin tests
                // the real and imaginary parts separately; both choose Write for a zero beta.
                if (ctx.globalSchedulingQueue == null)
                    work();
                else
                    ctx.globalSchedulingQueue.Schedule(ctx.engine, new QValue[] { mA, mB, mC }, new ReadWriteModes[]
                        { ReadWriteModes.Read, ReadWriteModes.Read, (ToComplex(zBeta) == 0.0) ? ReadWriteModes.Write : ReadWriteModes.ReadWrite }, work);
                mC.Addref();
                retVal = mC;
            }

            // With a queue, the reference to C may be returned before the scheduled geam has
            // filled it.
            return retVal;
        }

        #region TRANSPOSE HELPERS
        /// <summary>
        /// Writes the transpose of X into the preallocated Xt, or the conjugate transpose for
        /// complex input with hermitian_transpose set, by running geam as Xt = 0*Xt + 1*op(X). It
        /// runs synchronously on the calling thread, and callers decide whether to schedule it. Xt
        /// must already have the swapped shape that uninit_size provides.
        /// </summary>
        private static void blas_transpose_helper(BLASContext ctx, QValue X, QValue Xt, bool hermitian_transpose)
        {
            // The helper checks BLAS set-up itself, since blas_transpose calls it without doing
            // so, both directly and from the queued delegate.
            ctx.CheckInitBLAS();
            if (X.type == QValue.Types.QVT_MATRIX)
            {
                // Both casts rely on Xt being the same kind of matrix as X, which holds when Xt
                // comes from uninit_size(X).
                Matrix mX = (Matrix)X, mXt = (Matrix)Xt;
                using (ICommand cmd = ctx.engine.CreateCommand())
                {
                    // X is only read. Xt is pinned Write for its role as destination; its role as
                    // first operand below is multiplied by zero.
                    using (IPin pX = ctx.engine.PinObject(mX, ctx.target, ReadWriteModes.Read))
                    using (IPin pXt = ctx.engine.PinObject(mXt, ctx.target, ReadWriteModes.Write))
                    {
                        cmd.Add(pX);
                        cmd.Add(pXt);

                        ctx.Select();
                        ctx.SetStream(GetStream(cmd));
                        if (ctx.isSinglePrecision)
                        {
                            // alpha = 0 cancels the first operand, which is Xt itself, and beta =
                            // 1 passes the transposed X through unscaled.
                            float alpha1f = (float)0.0;
                            float beta1f = (float)1.0;
                            cmd.BeginLibCall("cuBLAS", "cublasSgeam");
                            // Xt serves as both first operand and destination, with the same
                            // leading dimension and no transpose, and X is the transposed second
                            // operand; for example a 2x3 X yields a 3x2 Xt.
                            CheckError(CudaBlasNativeMethods.cublasSgeam(ctx.blas.CublasHandle, Operation.NonTranspose, Operation.Transpose, mX.dim1, mX.dim2,
                                ref alpha1f, GetCUDAPointer(pXt), mXt.dim2, ref beta1f, GetCUDAPointer(pX), mX.dim2, GetCUDAPointer(pXt), mXt.dim2));
                            cmd.EndLibCall();
                        }
                        else if (ctx.isDoublePrecision)
                        {
                            double alpha1f = 0.0;
                            double beta1f = 1.0;
                            cmd.BeginLibCall("cuBLAS", "cublasDgeam");
                            CheckError(CudaBlasNativeMethods.cublasDgeam(ctx.blas.CublasHandle, Operation.NonTranspose, Operation.Transpose, mX.dim1, mX.dim2,
                                ref alpha1f, GetCUDAPointer(pXt), mXt.dim2, ref beta1f, GetCUDAPointer(pX), mX.dim2, GetCUDAPointer(pXt), mXt.dim2));
                            cmd.EndLibCall();
                        }
                    }
                }
            }
            else if (X.type == QValue.Types.QVT_COMPLEXMATRIX)
            {
                // Complex matrices follow the same scheme, with complex scale factors.
                ComplexMatrix cmX = (ComplexMatrix)X, cmXt = (ComplexMatrix)Xt;
                using (ICommand cmd = ctx.engine.CreateCommand())
                {
                    using (IPin pX = ctx.engine.PinObject(cmX, ctx.target, ReadWriteModes.Read))
                    using (IPin pXt = ctx.engine.PinObject(cmXt, ctx.target, ReadWriteModes.Write))
                    {
                        cmd.Add(pX);
                        cmd.Add(pXt);

                        ctx.Select();
                        ctx.SetStream(GetStream(cmd));
                        if (ctx.isSinglePrecision)
                        {
                            cuFloatComplex alpha1f = new cuFloatComplex();
                            // A default cuFloatComplex is zero in both parts, so alpha is 0+0i,
                            // and beta is 1+0i so op(X) is copied unscaled.
                            cuFloatComplex beta1f = new cuFloatComplex() { real = 1.0f };
                            cmd.BeginLibCall("cuBLAS", "cublasCgeam");
                            // Only here does hermitian_transpose matter: ConjugateTranspose also
                            // negates imaginary parts, so the row [1+2i, 3] becomes the column
                            // [1-2i; 3]. The real branch ignores the flag, since conjugation
                            // leaves real values unchanged.
                            CheckError(CudaBlasNativeMethods.cublasCgeam(ctx.blas.CublasHandle, Operation.NonTranspose, hermitian_transpose ? Operation.ConjugateTranspose : Operation.Transpose, cmX.dim1, cmX.dim2,
                                ref alpha1f, GetCUDAPointer(pXt), cmXt.dim2, ref beta1f, GetCUDAPointer(pX), cmX.dim2, GetCUDAPointer(pXt), cmXt.dim2));
                            cmd.EndLibCall();
                        }
                        else if (ctx.isDoublePrecision)
                        {
                            cuDoubleComplex alpha1f = new cuDoubleComplex();
                            cuDoubleComplex beta1f = new cuDoubleComplex() { real = 1.0 };
                            cmd.BeginLibCall("cuBLAS", "cublasZgeam");
                            CheckError(CudaBlasNativeMethods.cublasZgeam(ctx.blas.CublasHandle, Operation.NonTranspose, hermitian_transpose ? Operation.ConjugateTranspose : Operation.Transpose, cmX.dim1, cmX.dim2,
                                ref alpha1f, GetCUDAPointer(pXt), cmXt.dim2, ref beta1f, GetCUDAPointer(pX), cmX.dim2, GetCUDAPointer(pXt), cmXt.dim2));
                            cmd.EndLibCall();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Allocates a matrix of X's element type with the ForceGPUTarget flag, swapping dim1 and
        /// dim2 when tranX is set. It handles real and complex matrices and throws
        /// NotSupportedException for any other value type.
        /// </summary>
        private static QValue uninit_size(BLASContext ctx, QValue X, bool tranX)
        {
            if (X.type == QValue.Types.QVT_MATRIX)
            {
                Matrix mX = (Matrix)X;
                // Only the first two dimensions are used when transposing, so a 3x5 X gives a 5x3
                // result; without tranX the dims of X are passed as they are.
                int[] dims2 = tranX ? new int[] { mX.dim2, mX.dim1 } : mX.dims;
                return ctx.engine.MatrixFactory.Alloc(AllocationFlags.ForceGPUTarget, mX.elemType, dims2);
            }
            else if (X.type == QValue.Types.QVT_COMPLEXMATRIX)
            {
                ComplexMatrix mX = (ComplexMatrix)X;
                int[] dims2 = tranX ? new int[] { mX.dim2, mX.dim1 } : mX.dims;
                return ctx.engine.MatrixFactory.CAlloc(AllocationFlags.ForceGPUTarget, mX.elemType, dims2);
            }
            else
                throw new NotSupportedException();
        }
        #endregion



        /// <summary>
        /// Function: blas_transpose
        /// 
        /// Calculates the transpose of the matrix X using the cuBLAS/BLAS library.
        /// The function is identical to the <transpose> function, but may have different
        /// performance characteristics.
        /// 
        /// Usage:
        /// : function [Y] = blas_transpose(X)
        /// 
        /// Parameters:
        /// X - the input matrix
        /// 
        /// Returns:
        /// Y - the transposed output matrix
        /// 
        /// Notes:
        /// * The function supports both a real-valued and complex-valued input argument.
        /// 
        /// See also:
        ///  <transpose>, <blas_hermtranspose>
        /// 
        /// </summary>
        [ComponentModel::Category("Linear algebra/BLAS")]
        [ComponentModel::Description(@"Function: blas_transpose

Calculates the transpose of the matrix X using the cuBLAS/BLAS library.
The function is identical to the <transpose> function, but may have different
performance characteristics.

Usage:
: function [Y] = blas_transpose(X)

Parameters:
X - the input matrix

Returns:
Y - the transposed output matrix

Notes:
* The function supports both a real-valued and complex-valued input argument.

See also:
<transpose>, <blas_hermtranspose>
")]
        [Function(flags = BuiltInFunctionFlags.Default)]
        public static QValue blas_transpose(QValue X)
        {
            BLASContext ctx;
            EnterFunction("blas_transpose", out ctx);
            // Only X is checked; the output is allocated below with matching swapped dimensions,
            // so no size check is needed.
            CheckMatrixArg(ctx, X, 0);
            // The output has X's dims swapped and is returned to the caller as the result.
            QValue retVal = uninit_size(ctx, X, true);
            // Without a queue the transpose is done before the method returns. With one, Schedule
            // gets X as Read and retVal as Write, and retVal may be returned before the transpose
            // has run.
            if (ctx.globalSchedulingQueue == null)
                blas_transpose_helper(ctx, X, retVal, false);
            else
                ctx.globalSchedulingQueue.Schedule(ctx.engine, new QValue[] { X, retVal }, new ReadWriteModes[] { ReadWriteModes.Read, ReadWriteModes.Write }, delegate()
                {
                    // The delegate calls EnterFunction again and stores the new context in the
                    // captured ctx variable, so the helper runs with a context obtained when the
                    // task executes, not the one from the original call.
                    EnterFunction("blas_transpose", out ctx);
                    blas_transpose_helper(ctx, X, retVal, false);
                    return QValue.Empty;
                });
            return retVal;
        }
        
    }
    #endregion
}
