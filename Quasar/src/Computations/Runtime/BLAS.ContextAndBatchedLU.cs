/*
 * Exposes batched LU factorization, LU-based solving and LU-based inversion of stacks of square
 * matrices to the engine's scripts by calling the cuBLAS batched getrf, getrs and getri routines
 * on the GPU. Each function first checks argument kinds and shapes. It then builds a closure that
 * pins the operands inside an engine command, makes an array of per-slice device pointers, and
 * calls the single- or double-precision routine chosen from the engine's scalar type. The solve
 * and inverse functions take the factors and pivots that blas_lubatched wrote into A and P.
 * Per-CUDA-context state lives in BLASContext objects, which run creates and cleanup disposes.
 */
using System;
using System.Runtime.InteropServices;
using System.Linq;
using GASS.CUDA;
using GASS.CUDA.Types;
using GASS.CUDA.FFT;
using GASS.CUDA.BLAS;
using GASS.CUDA.Solve;
using Quasar.Compiler;
using Quasar.TypeSystem;
using System.Runtime.Remoting;
using Quasar.Computations.Runtime;
using Quasar.Computations.Math;
using System.ComponentModel;

namespace Quasar.Computations.Runtime
{
    public static partial class BLAS
    {
        /// <summary>
        /// Holds the state tied to one CUDA context: its handle, the cuBLAS and dense-solver
        /// handles created on demand, the precision flags taken from the engine's type environment,
        /// and the optional global scheduling queue. Every library call must be preceded by Select
        /// so that the library works in this context; the batched functions below do this right
        /// before each call.
        /// </summary>
        public class BLASContext : IDisposable
        {
            /// <summary>
            /// Engine that owns this context; supplies the type environment, matrix factory,
            /// commands and pinning used by the functions below.
            /// </summary>
            public readonly IComputationEngine engine;
            /// <summary>
            /// CUDA driver wrapper that Select uses to make ctxHandle current; TryCheckInitBLAS
            /// does nothing when it is null.
            /// </summary>
            public readonly GASS.CUDA.CUDA cuda;
            /// <summary>
            /// Driver context made current by Select before any handle is created, used or
            /// disposed.
            /// </summary>
            public readonly GASS.CUDA.Types.CUcontext ctxHandle;
            /// <summary>
            /// Index of this context among the engine's contexts, as passed by run (0 to numCtx -
            /// 1).
            /// </summary>
            public readonly int deviceId;
            /// <summary>
            /// cuBLAS handle: null until CheckInitBLAS or TryCheckInitBLAS creates it, and null
            /// again after Dispose. SetStream dereferences it, so it must exist before a stream is
            /// set.
            /// </summary>
            public CudaBlas blas;
            /// <summary>
            /// Dense-solver handle: null until CheckInitSolve creates it. SetStream skips it while
            /// it is null.
            /// </summary>
            public CudaSolveDense solveDense;
            /// <summary>
            /// The three flags compare one scalar type against three distinct values, so at most
            /// one of them is true. For any other scalar type, all three stay false.
            /// </summary>
            public readonly bool isSinglePrecision;
            public readonly bool isDoublePrecision;
            public readonly bool isHalfPrecision;
            public string functionName;
            /// <summary>
            /// Transpose flags of the current blas_geam call (A and B), written by the argument
            /// checks and read by the work that the call schedules.
            /// </summary>
            public bool tranA, tranB;
            /// <summary>
            /// Scheduling queue provided by the engine. It stays null when the engine does not
            /// answer the GlobalSchedulingQueue query, and the batched functions then run their
            /// work synchronously.
            /// </summary>
            public IGlobalSchedulingQueue globalSchedulingQueue;
            /// <summary>
            /// Pinning target passed to every PinObject call in this file, so operands are pinned
            /// for a single CUDA device unless this is changed.
            /// </summary>
            public PinningTargets target = PinningTargets.SingleCUDA;

            /// <summary>
            /// Makes its context current first, then derives the precision flags and fetches the
            /// queue. Because Select runs here, building several contexts in a row leaves the last
            /// one current, which run corrects afterwards.
            /// </summary>
            public BLASContext(IComputationEngine engine, GASS.CUDA.CUDA cuda, GASS.CUDA.Types.CUcontext ctxHandle, int deviceId)
            {
                this.engine = engine;
                this.cuda = cuda;
                this.ctxHandle = ctxHandle;
                this.deviceId = deviceId;
                Select();
                isSinglePrecision = engine.TypeEnvironment.ScalarType == Quasar.TypeSystem.ScalarTypes.Single;
                isDoublePrecision = engine.TypeEnvironment.ScalarType == Quasar.TypeSystem.ScalarTypes.Double;
                isHalfPrecision = engine.TypeEnvironment.ScalarType == Quasar.TypeSystem.ScalarTypes.Half;

                Object queue;
                // QueryProperty reports through its return value whether the engine has a queue,
                // and the cast happens only in that case.
                if (engine.QueryProperty(EngineProperties.GlobalSchedulingQueue, 0, out queue))
                {
                    globalSchedulingQueue = (IGlobalSchedulingQueue)queue;
                }
            }
            /// <summary>
            /// Best-effort form of CheckInitBLAS: it selects the context, creates the cuBLAS handle
            /// if needed, swallows any exception, and reports success as whether a handle now
            /// exists. With no CUDA wrapper it returns false without trying. After a failure, blas
            /// is still null, so a later call tries again.
            /// </summary>
            public bool TryCheckInitBLAS()
            {
                if (cuda != null && blas == null)
                {
                    try
                    {
                        Select();
                        CheckInitBLAS();
                    }
                    catch
                    {

                    }
                }
                // Also true when an earlier call already created the handle and this call did
                // nothing.
                return blas != null;
            }
       
            /// <summary>
            /// Creates the cuBLAS handle on first use, after selecting this context so the handle
            /// is created in it; later calls return at once. Unlike TryCheckInitBLAS, a failure
            /// propagates to the caller.
            /// </summary>
            public void CheckInitBLAS()
            {
               

                if (blas == null)
                {
                    Select();
                    // Host pointer mode means scalar arguments such as alpha and beta are read
                    // from host memory. Allowing atomics lets some cuBLAS routines use atomic
                    // operations, so their results can differ slightly from run to run.
                    blas = new CudaBlas(PointerMode.Host, AtomicsMode.Allowed);
                }
            }
            /// <summary>
            /// Creates the dense-solver handle on first call only. Unlike CheckInitBLAS it does not
            /// call Select, so it relies on whichever context is current when it is called.
            /// </summary>
            public void CheckInitSolve()
            {
                if (solveDense == null)
                {
                    solveDense = new CudaSolveDense();
                }
            }
            /// <summary>
            /// Makes this context current for the calling thread. CUDA driver contexts are current
            /// per thread, which is why this is repeated right before library calls rather than
            /// done once.
            /// </summary>
            public void Select()
            {
                cuda.SetCurrentContext(ctxHandle);
            }


            /// <summary>
            /// Selects the context before destroying the handles so they are released in the
            /// context they belong to. Each handle is then set to null, so a second Dispose does
            /// nothing and a later CheckInitBLAS creates a fresh handle.
            /// </summary>
            public void Dispose()
            {
                Select();
                if (blas != null)
                {
                    blas.Dispose();
                    blas = null;
                }
                if (solveDense != null)
                {
                    solveDense.Dispose();
                    solveDense = null;
                }
            }

            /// <summary>
            /// Binds the library handles to a command's stream so their work is ordered with the
            /// command's other work. A stream whose pointer is zero is ignored, and the handles
            /// keep their previous stream. blas must already exist; the solver handle is updated
            /// only if it was created.
            /// </summary>
            public void SetStream(GASS.CUDA.Types.CUstream stream)
            {
                if (stream.Pointer != IntPtr.Zero)
                {
                    blas.Stream = stream;
                    if (solveDense != null)
                        solveDense.SetStream(stream);
                }
            }
        }
        /// <summary>
        /// Wraps a reference-counted object so that a using block releases one reference when it
        /// ends. Each Dispose call releases once more, so a wrapper should be disposed once per
        /// reference it owns.
        /// </summary>
        private class AutoReleasable<T> : IDisposable where T : IRefCountable
        {
            private readonly T obj;

            public AutoReleasable(T t)
            {
                this.obj = t;
            }

            /// <summary>
            /// Hands out the wrapped object, letting the wrapper stand wherever a T is expected;
            /// the reference count is not touched.
            /// </summary>
            public static implicit operator T(AutoReleasable<T> ar)
            {
                return ar.obj;
            }
            public T Value { get { return obj; } }

            /// <summary>
            /// Releases exactly one reference per call; nothing here prevents a second call from
            /// releasing again.
            /// </summary>
            public void Dispose()
            {
                T instance = obj;
                instance.Release();
            }
        }

        /** <summary>
         * Function: blas_lubatched
         * 
         * Performs an LU decomposition of a stack of K matrices A_i using the library cuSolver.
         * The result of the operation is stored in the matrices A_i and P_i. The LU 
         * decomposition is defined as follows:
         * :perm(P_i) * A_i = L_i * U_i, i = 0, ..., K-1
         * where perm(P_i) is a permutation matrix (the vector P_i specifies the 
         * permutations to be applied in sequence to the rows of an identity matrix,
         * the i-th permutation is given by [i,P[i]]).
         * 
         * Usage:
         * : function [result : vec[int]] = blas_lu(A, P : mat[int])
         * 
         * Parameters:
         * A - the input and output matrices (a matrix of dimensions K x M x N).
         * P - an output permutation vector (a matrix of dimensions K x min(M,N)).
         * 
         * Returns:
         * result - a vector of length K indicating the result of the LU decomposition
         * if result[i] == 0, the operation is successful for matrix i. If result[i]>0, 
         * the diagonal element of U_i at position (result-1,result-1) is zero (meaning that
         * the matrix A_i is singular).
         * 
         * Remarks:
         * * the function uses a special storage convention for the matrices U and L,
         * that is also used by the function <blas_lusolvebatched>. To extract these matrices
         * use U_i=upper_triangle(transpose(squeeze(A[i,:,:])) and 
         * L_i=lower_triangle_unit(transpose(squeeze(A[i,:,:])) 
         * where lower_triangle_unit() replaces the diagonal elements of A by 1.
         * * the function supports both real-valued and complex-valued arguments.
         * 
         * See also:
         * <blas_lusolvebatched>, <blas_lumatinvbatched>, <blas_lusolve>, 
         * <blas_chol>, <blas_cholsolve>
         * 
         * </summary> */
        [Category("Linear algebra/BLAS")]
        [Description("Function: blas_lubatched\n\nPerforms an LU decomposition of a stack of K matrices A_i using the library cuSolver.\nThe result of the operation is stored in the matrices A_i and P_i. The LU\ndecomposition is defined as follows:\n:perm(P_i) * A_i = L_i * U_i, i = 0, ..., K-1\nwhere perm(P_i) is a permutation matrix (the vector P_i specifies the\npermutations to be applied in sequence to the rows of an identity matrix,\nthe i-th permutation is given by [i,P[i]]).\n\nUsage:\n: function [result : vec[int]] = blas_lu(A, P : mat[int])\n\nParameters:\nA - the input and output matrices (a matrix of dimensions K x M x N).\nP - an output permutation vector (a matrix of dimensions K x min(M,N)).\n\nReturns:\nresult - a vector of length K indicating the result of the LU decomposition\nif result[i] == 0, the operation is successful for matrix i. If result[i]>0,\nthe diagonal element of U_i at position (result-1,result-1) is zero (meaning that\nthe matrix A_i is singular).\n\nRemarks:\n* the function uses a special storage convention for the matrices U and L,\nthat is also used by the function <blas_lusolvebatched>. To extract these matrices\nuse U_i=upper_triangle(transpose(squeeze(A[i,:,:])) and\nL_i=lower_triangle_unit(transpose(squeeze(A[i,:,:]))\nwhere lower_triangle_unit() replaces the diagonal elements of A by 1.\n* the function supports both real-valued and complex-valued arguments.\n\nSee also:\n<blas_lusolvebatched>, <blas_lumatinvbatched>, <blas_lusolve>,\n<blas_chol>, <blas_cholsolve>\n")]
        [Function(flags = BuiltInFunctionFlags.HasSideEffects)]
        public static QValue blas_lubatched(QValue A, QValue P)
        {
            // Factorizes K square slices in place. It checks that A is a real or complex cube with
            // K > 0 square N x N slices and that P is an integer K x N matrix, allocates a K x 1
            // integer status matrix on the GPU, and builds the work f that calls getrfBatched. The
            // status matrix is returned at once; when the work is queued, its contents are filled
            // only when the queue runs f. Example: A of size 1000 x 8 x 8 needs P of size 1000 x 8
            // and yields a 1000 x 1 status matrix.
            BLASContext ctx;
            QValue retVal = QValue.Empty;
            EnterFunction("blas_lubatched", out ctx);
            CheckCubeArg(ctx, A, 0);
            CheckIntMatrixArg(ctx, P, 1);
            // Chooses between the two branches below, which are identical apart from the matrix
            // type, the element size and the S/D versus C/Z routines.
            bool isComplex = CheckComplexMatrixArg(ctx, A);
            // Makes sure this context has a cuBLAS handle before the work is built.
            ctx.CheckInitBLAS();

            if (!isComplex)
            {

                Matrix mA = (Matrix) A;
                Matrix mP = (Matrix) P;

                // K must be positive. Once M == N is checked on the next line, min(M, N) is simply
                // N, so P needs one row of N pivots per slice.
                CheckDimensions(ctx, mA.dim1 > 0);
                CheckDimensions(ctx, mA.dim2 == mA.dim3);
                CheckDimensions(ctx, mP.dim1 == mA.dim1);
                CheckDimensions(ctx, mP.dim2 == System.Math.Min(mA.dim2,mA.dim3));
                // Forced onto the GPU because getrfBatched writes each slice's info value through
                // a device pointer.
                Matrix result = ctx.engine.MatrixFactory.Alloc(AllocationFlags.ForceGPUTarget,typeof(int), new int[]{mA.dim1,1});
                retVal = result;

                // The work is wrapped in a closure so it can run at once or later from the
                // scheduling queue. It calls EnterFunction again when it runs, which reassigns the
                // captured ctx at that moment.
                Func<QValue> f = () =>
                {
                    EnterFunction("blas_lubatched", out ctx);
                    // The pins give device addresses for A, P and the status matrix with the
                    // access each one needs. Adding them to cmd ties them to the command whose
                    // stream the library call runs on. They are disposed when the using blocks
                    // end, after the call has been issued.
                    using (ICommand cmd = ctx.engine.CreateCommand())
                    using (IPin aPin = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.ReadWrite))
                    using (IPin pPin = ctx.engine.PinObject(mP, ctx.target, ReadWriteModes.Write))
                    using (IPin resPin = ctx.engine.PinObject(result, ctx.target, ReadWriteModes.Write))
                    {


                        cmd.Add(aPin);
                        cmd.Add(pPin);
                        cmd.Add(resPin);

                        // getrfBatched takes an array of per-slice pointers instead of one base
                        // address, so K pointers spaced by one slice's byte size are built here.
                        // Example: for K = 3, N = 4 and a 4-byte scalar, the stride is 4 * 4 * 4 =
                        // 64 bytes, giving base, base + 64 and base + 128.
                        Matrix aArray = CreateStridedPointerArray(ctx, mA.dim1, GetCUDAPointer(aPin), Marshal.SizeOf(ctx.engine.TypeEnvironment.NativeScalarType) * mA.dim2 * mA.dim3);
                        // cuBLAS only reads the pointer array itself. The factors are written
                        // through those pointers into A's memory, which is pinned ReadWrite.
                        using (IPin aArrayPin = ctx.engine.PinObject(aArray, ctx.target, ReadWriteModes.Read))
                        {

                            cmd.Add(aArrayPin);

                            // Selecting the context and binding the command's stream right before
                            // the call makes cuBLAS run in this context, in order with the
                            // command's other work.
                            ctx.Select();
                            ctx.SetStream(GetStream(cmd));
                            // Only single precision picks the S routine; every other scalar type
                            // goes to the double-precision D routine.
                            if (ctx.isSinglePrecision)
                            {
                                cmd.BeginLibCall("cuBLAS", "SgetrfBatched");

                                // Arguments are n = N, the pointer array, lda = dim3, the pivot
                                // and info arrays, and batch size K. cuBLAS reads storage
                                // column-major, so it sees each row-major slice as its transpose,
                                // and the factors it writes describe that transpose. BeginLibCall
                                // and EndLibCall bracket the call with the library and routine
                                // names.
                                CheckError(CudaBlasNativeMethods.cublasSgetrfBatched(ctx.blas.CublasHandle, mA.dim2, GetCUDAPointer(aArrayPin), mA.dim3, GetCUDAPointer(pPin), GetCUDAPointer(resPin), mA.dim1));
                                cmd.EndLibCall();
                            }
                            else
                            {   
                                cmd.BeginLibCall("cuBLAS", "DgetrfBatched");
                                CheckError(CudaBlasNativeMethods.cublasDgetrfBatched(ctx.blas.CublasHandle, mA.dim2, GetCUDAPointer(aArrayPin), mA.dim3, GetCUDAPointer(pPin), GetCUDAPointer(resPin), mA.dim1));
                                cmd.EndLibCall();
                            }
                            // Drops this function's reference to the temporary pointer array once
                            // the call has been issued.
                            aArray.Release();
                        }
                    }
                    return QValue.Empty;
                };
                // Without a queue, the work runs synchronously here. With a queue, Schedule
                // receives the operands and their access modes (A read-write, P and the status
                // matrix written) so it can order this work against other work on the same values.
                if (ctx.globalSchedulingQueue == null)
                    f();
                else
                    ctx.globalSchedulingQueue.Schedule(ctx.engine, new QValue[] { A, P, retVal }, new ReadWriteModes[] { ReadWriteModes.ReadWrite, ReadWriteModes.Write, ReadWriteModes.Write }, f);
            }
            else
            {

                // Complex branch: the same checks and flow, with the complex element size used for
                // the slice stride and the C or Z routines.
                ComplexMatrix mA = (ComplexMatrix) A;
                Matrix mP = (Matrix) P;

                CheckDimensions(ctx, mA.dim1 > 0);
                CheckDimensions(ctx, mA.dim2 == mA.dim3);
                CheckDimensions(ctx, mP.dim1 == mA.dim1);
                CheckDimensions(ctx, mP.dim2 == System.Math.Min(mA.dim2,mA.dim3));
                Matrix result = ctx.engine.MatrixFactory.Alloc(AllocationFlags.ForceGPUTarget,typeof(int), new int[]{mA.dim1,1});
                retVal = result;

                Func<QValue> f = () =>
                {
                    EnterFunction("blas_lubatched", out ctx);
                    using (ICommand cmd = ctx.engine.CreateCommand())
                    using (IPin aPin = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.ReadWrite))
                    using (IPin pPin = ctx.engine.PinObject(mP, ctx.target, ReadWriteModes.Write))
                    using (IPin resPin = ctx.engine.PinObject(result, ctx.target, ReadWriteModes.Write))
                    {


                        cmd.Add(aPin);
                        cmd.Add(pPin);
                        cmd.Add(resPin);

                        // The stride uses the complex element size. Example: K = 2, N = 3 and an
                        // 8-byte complex element give 8 * 3 * 3 = 72 bytes between slice pointers.
                        Matrix aArray = CreateStridedPointerArray(ctx, mA.dim1, GetCUDAPointer(aPin), Marshal.SizeOf(ctx.engine.TypeEnvironment.NativeComplexType) * mA.dim2 * mA.dim3);
                        using (IPin aArrayPin = ctx.engine.PinObject(aArray, ctx.target, ReadWriteModes.Read))
                        {

                            cmd.Add(aArrayPin);

                            ctx.Select();
                            ctx.SetStream(GetStream(cmd));
                            // Single precision picks the single-complex C routine; otherwise the
                            // double-complex Z routine is used.
                            if (ctx.isSinglePrecision)
                            {
                                cmd.BeginLibCall("cuBLAS", "CgetrfBatched");
                                CheckError(CudaBlasNativeMethods.cublasCgetrfBatched(ctx.blas.CublasHandle, mA.dim2, GetCUDAPointer(aArrayPin), mA.dim3, GetCUDAPointer(pPin), GetCUDAPointer(resPin), mA.dim1));
                                cmd.EndLibCall();
                            }
                            else
                            {
                                cmd.BeginLibCall("cuBLAS", "ZgetrfBatched");
                                CheckError(CudaBlasNativeMethods.cublasZgetrfBatched(ctx.blas.CublasHandle, mA.dim2, GetCUDAPointer(aArrayPin), mA.dim3, GetCUDAPointer(pPin), GetCUDAPointer(resPin), mA.dim1));
                                cmd.EndLibCall();
                            }
                            aArray.Release();
                        }
                    }
                    return QValue.Empty;
                };
                // Runs at once or is queued, exactly as in the real branch.
                if (ctx.globalSchedulingQueue == null)
                    f();
                else
                    ctx.globalSchedulingQueue.Schedule(ctx.engine, new QValue[] { A, P, retVal }, new ReadWriteModes[] { ReadWriteModes.ReadWrite, ReadWriteModes.Write, ReadWriteModes.Write }, f);

            }

            // Returns the K x 1 status matrix; when the work was queued, its values are valid only
            // after the queue has run f.
            return retVal;
        }

        /** <summary>
         * Function: blas_lusolvebatched
         * 
         * Solves multiple linear systems with multiple right-hand sides using the cuSolver library:
         * : op(A_i)*X_i = B_i, i = 0, ..., K-1
         * where
         * : op(A) = At ? transpose(A) : A
         * 
         * Usage:
         * : function [result] = blas_lusolvebatched(A, P, B, At)
         * 
         * Parameters:
         * A - a K x N x N input matrix that was LU factored using <blas_lu>, where K is the batch size
         * P - an input permutation matrix of dimensions K x N that was calculated using <blas_lubatched>
         * B - input/output (input: an K x N x R matrix with the R right handed sides of the equations,
         * output: the matrix X, with the solution for each right handed side)
         * At - boolean indicating whether to transpose each matrix A_i
         * 
         * Returns:
         * result - if result == 0, the operation is successful, otherwise an error occurred.
         * 
         * Remarks:
         * * the function supports both real-valued and complex-valued arguments,
         * however real-valued and complex-valued arguments should not be mixed within
         * one function call.
         * 
         * Example:
         * :K = 1024
         * :N = 44
         * :% Solve A*X = B
         * :A = 100*randn(K,N,N)
         * :P = mat[int](K,N)
         * :B = 100*randn(K,1,N)
         * :LU = copy(A)
         * :ret = blas_lubatched(LU,P)
         * :X = copy(B)
         * :blas_lusolvebatched(LU,X,P,false)
         * :%Result is stored in X.
         * </summary> */
        [Category("Linear algebra/BLAS")]
        [Description("Function: blas_lusolvebatched\n\nSolves multiple linear systems with multiple right-hand sides using the cuSolver library:\n: op(A_i)*X_i = B_i, i = 0, ..., K-1\nwhere\n: op(A) = At ? transpose(A) : A\n\nUsage:\n: function [result] = blas_lusolvebatched(A, P, B, At)\n\nParameters:\nA - a K x N x N input matrix that was LU factored using <blas_lu>, where K is the batch size\nP - an input permutation matrix of dimensions K x N that was calculated using <blas_lubatched>\nB - input/output (input: an K x N x R matrix with the R right handed sides of the equations,\noutput: the matrix X, with the solution for each right handed side)\nAt - boolean indicating whether to transpose each matrix A_i\n\nReturns:\nresult - if result == 0, the operation is successful, otherwise an error occurred.\n\nRemarks:\n* the function supports both real-valued and complex-valued arguments,\nhowever real-valued and complex-valued arguments should not be mixed within\none function call.\n\nExample:\n:K = 1024\n:N = 44\n:% Solve A*X = B\n:A = 100*randn(K,N,N)\n:P = mat[int](K,N)\n:B = 100*randn(K,1,N)\n:LU = copy(A)\n:ret = blas_lubatched(LU,P)\n:X = copy(B)\n:blas_lusolvebatched(LU,X,P,false)\n:%Result is stored in X.\n")]
        [Function(flags = BuiltInFunctionFlags.HasSideEffects)]
        public static QValue blas_lusolvebatched(QValue A, QValue B, QValue P, QValue At)
        {
            // Solves K systems in place using factors and pivots from blas_lubatched. Arguments
            // are taken in the order A, B, P, At. A and B must be cubes and P an integer matrix;
            // At must be a boolean. Slices of A must be square N x N with K > 0, B must be K x R x
            // N, and P must be K x N. The solutions overwrite B, and the value returned is
            // whatever the direct run of f or LaunchImmediately returns.
            BLASContext ctx;
            EnterFunction("blas_lusolvebatched", out ctx);
            CheckCubeArg(ctx, A, 0);
            CheckCubeArg(ctx, B, 1);
            CheckIntMatrixArg(ctx, P, 2);
            bool at;
            CheckBoolVal(ctx, At, 3, out at);
            bool isComplex = CheckComplexMatrixArg(ctx, A, B);
            // cuBLAS sees each row-major slice as its transpose, so the stored factors describe
            // transpose(A_i). Requesting Transpose when At is false therefore solves A_i * X_i =
            // B_i, and NonTranspose when At is true solves transpose(A_i) * X_i = B_i. This is why
            // the mapping looks inverted.
            Operation trans = at ? Operation.NonTranspose : Operation.Transpose;
            ctx.CheckInitBLAS();
            
            if (!isComplex)
            {
                Matrix mA = (Matrix) A;
                Matrix mB = (Matrix) B;
                Matrix mP = (Matrix) P;

                // Requires K > 0, square slices, the same batch size for P and B, rows of length N
                // in B, and N pivots per slice.
                CheckDimensions(ctx, mA.dim1 > 0);
                CheckDimensions(ctx, mA.dim2 == mA.dim3);
                CheckDimensions(ctx, mP.dim1 == mA.dim1);
                CheckDimensions(ctx, mB.dim1 == mA.dim1);
                CheckDimensions(ctx, mB.dim3 == mA.dim2);
                CheckDimensions(ctx, mP.dim2 == System.Math.Min(mA.dim2, mA.dim3));


                // Same closure pattern as in blas_lubatched: A and P are pinned for reading and B
                // for read-write, since only B is overwritten.
                Func<QValue> f = () =>
                {
                    EnterFunction("blas_lusolvebatched", out ctx);
                    using (ICommand cmd = ctx.engine.CreateCommand())
                    using (IPin aPin = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
                    using (IPin bPin = ctx.engine.PinObject(mB, ctx.target, ReadWriteModes.ReadWrite))
                    using (IPin ipivPin = ctx.engine.PinObject(mP, ctx.target, ReadWriteModes.Read))
                    {
                        cmd.Add(aPin);
                        cmd.Add(bPin);
                        cmd.Add(ipivPin);

                        // Two pointer arrays are built, one over the N * N slices of A and one
                        // over the R * N slices of B. Example: K = 4, R = 2, N = 3 and a 4-byte
                        // scalar give strides of 36 and 24 bytes.
                        Matrix aArray = CreateStridedPointerArray(ctx, mA.dim1, GetCUDAPointer(aPin), Marshal.SizeOf(ctx.engine.TypeEnvironment.NativeScalarType) * mA.dim2 * mA.dim3);
                        Matrix bArray = CreateStridedPointerArray(ctx, mB.dim1, GetCUDAPointer(bPin), Marshal.SizeOf(ctx.engine.TypeEnvironment.NativeScalarType) * mB.dim2 * mB.dim3);
                        using (IPin aArrayPin = ctx.engine.PinObject(aArray, ctx.target, ReadWriteModes.Read))
                        using (IPin bArrayPin = ctx.engine.PinObject(bArray, ctx.target, ReadWriteModes.Read))
                        {
                            // Both pointer arrays are only read by cuBLAS; the solutions go
                            // through bArray into B's memory, which is pinned ReadWrite.
                            cmd.Add(aArrayPin);
                            cmd.Add(bArrayPin);

                            // Host value filled by the call; only a negative value causes the
                            // exception below.
                            int info;
                            ctx.Select();
                            ctx.SetStream(GetStream(cmd));
                            if (ctx.isSinglePrecision) // BLASContext single precision
                            {
                                cmd.BeginLibCall("cuBLAS", "SgetrsBatched");
                                // Here dim2 of A is N, dim2 of B is the number of right-hand sides, and
                                // the leading dimensions are the row lengths of the row-major
                                // slices. The info value reports argument errors for the whole
                                // call, not per matrix.
                                CheckError(CudaBlasNativeMethods.cublasSgetrsBatched(ctx.blas.CublasHandle, trans, mA.dim2, mB.dim2, GetCUDAPointer(aArrayPin), mA.dim3, GetCUDAPointer(ipivPin), GetCUDAPointer(bArrayPin), mB.dim3, out info, mA.dim1));
                                cmd.EndLibCall();
                            }
                            else
                            {
                                cmd.BeginLibCall("cuBLAS", "DgetrsBatched");
                                CheckError(CudaBlasNativeMethods.cublasDgetrsBatched(ctx.blas.CublasHandle, trans, mA.dim2, mB.dim2, GetCUDAPointer(aArrayPin), mA.dim3, GetCUDAPointer(ipivPin), GetCUDAPointer(bArrayPin), mB.dim3, out info, mA.dim1));
                                cmd.EndLibCall();
                            }
                            // A negative info is turned into an ArgumentException thrown from
                            // inside f; zero or positive values let the call count as done.
                            if (info < 0)
                                throw new ArgumentException("Invalid matrix or pivoting data given to cuBLAS.");

                            aArray.Release();
                            bArray.Release();
                        }
                    }
                    return QValue.Empty;
                };
                // Unlike the other two functions, this one uses LaunchImmediately instead of
                // Schedule and returns its result. The caller therefore receives what f or the
                // queue yields, not a status matrix.
                QValue retVal;
                if (ctx.globalSchedulingQueue == null)
                    retVal = f();
                else
                    retVal = ctx.globalSchedulingQueue.LaunchImmediately(ctx.engine, new QValue[] { A, B, P }, new ReadWriteModes[] { ReadWriteModes.Read, ReadWriteModes.ReadWrite, ReadWriteModes.Write }, f);


                return retVal;
            }
            else
            {
                // Complex branch: the same checks, closure and transpose handling, with the
                // complex element size and the C or Z routines.
                ComplexMatrix mA = (ComplexMatrix) A;
                ComplexMatrix mB = (ComplexMatrix) B;
                Matrix mP = (Matrix) P;
                CheckDimensions(ctx, mA.dim1 > 0);
                CheckDimensions(ctx, mA.dim2 == mA.dim3);
                CheckDimensions(ctx, mP.dim1 == mA.dim1);
                CheckDimensions(ctx, mB.dim1 == mA.dim1);
                CheckDimensions(ctx, mB.dim3 == mA.dim2);
                CheckDimensions(ctx, mP.dim2 == System.Math.Min(mA.dim2, mA.dim3));

                Func<QValue> f = () =>
                {
                    EnterFunction("blas_lusolvebatched", out ctx);
                    using (ICommand cmd = ctx.engine.CreateCommand())
                    using (IPin aPin = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
                    using (IPin bPin = ctx.engine.PinObject(mB, ctx.target, ReadWriteModes.ReadWrite))
                    using (IPin ipivPin = ctx.engine.PinObject(mP, ctx.target, ReadWriteModes.Read))
                    {
                        cmd.Add(aPin);
                        cmd.Add(bPin);
                        cmd.Add(ipivPin);

                        // Strides use the complex element size. Example: N = 3, R = 1 and an
                        // 8-byte complex element give 72 bytes between A slices and 24 bytes
                        // between B slices.
                        Matrix aArray = CreateStridedPointerArray(ctx, mA.dim1, GetCUDAPointer(aPin), Marshal.SizeOf(ctx.engine.TypeEnvironment.NativeComplexType) * mA.dim2 * mA.dim3);
                        Matrix bArray = CreateStridedPointerArray(ctx, mB.dim1, GetCUDAPointer(bPin), Marshal.SizeOf(ctx.engine.TypeEnvironment.NativeComplexType) * mB.dim2 * mB.dim3);
                        using (IPin aArrayPin = ctx.engine.PinObject(aArray, ctx.target, ReadWriteModes.Read))
                        using (IPin bArrayPin = ctx.engine.PinObject(bArray, ctx.target, ReadWriteModes.Read))
                        {
                            cmd.Add(aArrayPin);
                            cmd.Add(bArrayPin);

                            int info;
                            ctx.Select();
                            ctx.SetStream(GetStream(cmd));
                            if (ctx.isSinglePrecision) // BLASContext single precision
                            {
                                cmd.BeginLibCall("cuBLAS", "CgetrsBatched");
                                CheckError(CudaBlasNativeMethods.cublasCgetrsBatched(ctx.blas.CublasHandle, trans, mA.dim2, mB.dim2, GetCUDAPointer(aArrayPin), mA.dim3, GetCUDAPointer(ipivPin), GetCUDAPointer(bArrayPin), mB.dim3, out info, mA.dim1));
                                cmd.EndLibCall();
                            }
                            else
                            {
                                cmd.BeginLibCall("cuBLAS", "ZgetrsBatched");
                                CheckError(CudaBlasNativeMethods.cublasZgetrsBatched(ctx.blas.CublasHandle, trans, mA.dim2, mB.dim2, GetCUDAPointer(aArrayPin), mA.dim3, GetCUDAPointer(ipivPin), GetCUDAPointer(bArrayPin), mB.dim3, out info, mA.dim1));
                                cmd.EndLibCall();
                            }
                            // Same argument-error check as in the real branch.
                            if (info < 0)
                                throw new ArgumentException("Invalid matrix or pivoting data given to cuBLAS.");

                            aArray.Release();
                            bArray.Release();
                        }
                    }
                    return QValue.Empty;
                };
                // Launched the same way as in the real branch.
                QValue retVal;
                if (ctx.globalSchedulingQueue == null)
                    retVal = f();
                else
                    retVal = ctx.globalSchedulingQueue.LaunchImmediately(ctx.engine, new QValue[] { A, B, P }, new ReadWriteModes[] { ReadWriteModes.Read, ReadWriteModes.ReadWrite, ReadWriteModes.Write }, f);

                return retVal;
            }
        }

        /** <summary>
         * Function: blas_lumatinvbatched
         * 
         * Calculates the matrix inverse of a stacked set of input matrices, using
         * a LU factorization previously performed with the function <blas_lubatched>.
         * 
         * Usage:
         * : function [y : vec[int]] = blas_lumatinvbatched(A, B, P)
         * 
         * Parameters:
         * A - the input matrices (a matrix of dimensions K x N x N).
         * B - the output inverse matrices (a matrix of dimensions K x N x N).
         * P - an output permutation vector (a matrix of dimensions K x N).
         * 
         * Returns:
         * result - a vector indicating the result of the operation for
         * every matrix in the batch. If result[i]==0, the matrix inversion was successful,
         * otherwise if result[i]>0 the value indicates a singularity at the specified row/column.
         * 
         * Remarks:
         * * the function is mostly efficient when K is large and N is relatively small.
         * In contrast to <blas_matinvbatched>, this function can be used when N>=32.
         * * the function supports both real-valued and complex-valued arguments,
         * however real-valued and complex-valued arguments should not be mixed within
         * one function call.
         * 
         * Example:
         * :K = 1024
         * :N = 44
         * :% Solve A*X = B
         * :A = 100*randn(K,N,N)
         * :P = mat[int](K,N)
         * :LU = copy(A)
         * :ret = blas_lubatched(LU,P)
         * :C = uninit(size(A))
         * :blas_lumatinvbatched(LU,C,P)
         * :print round(transpose(squeeze(C[0,:,:]) * squeeze(A[0,:,:])))
         * 
         * See also:
         * <blas_lu>, <blas_matinvbatched>
         * 
         * </summary> */
        [Category("Linear algebra/BLAS")]
        [Description("Function: blas_lumatinvbatched\n\nCalculates the matrix inverse of a stacked set of input matrices, using\na LU factorization previously performed with the function <blas_lubatched>.\n\nUsage:\n: function [y : vec[int]] = blas_lumatinvbatched(A, B, P)\n\nParameters:\nA - the input matrices (a matrix of dimensions K x N x N).\nB - the output inverse matrices (a matrix of dimensions K x N x N).\nP - an output permutation vector (a matrix of dimensions K x N).\n\nReturns:\nresult - a vector indicating the result of the operation for\nevery matrix in the batch. If result[i]==0, the matrix inversion was successful,\notherwise if result[i]>0 the value indicates a singularity at the specified row/column.\n\nRemarks:\n* the function is mostly efficient when K is large and N is relatively small.\nIn contrast to <blas_matinvbatched>, this function can be used when N>=32.\n* the function supports both real-valued and complex-valued arguments,\nhowever real-valued and complex-valued arguments should not be mixed within\none function call.\n\nExample:\n:K = 1024\n:N = 44\n:% Solve A*X = B\n:A = 100*randn(K,N,N)\n:P = mat[int](K,N)\n:LU = copy(A)\n:ret = blas_lubatched(LU,P)\n:C = uninit(size(A))\n:blas_lumatinvbatched(LU,C,P)\n:print round(transpose(squeeze(C[0,:,:]) * squeeze(A[0,:,:])))\n\nSee also:\n<blas_lu>, <blas_matinvbatched>\n")]
        [Function(flags = BuiltInFunctionFlags.HasSideEffects)]
        public static QValue blas_lumatinvbatched(QValue A, QValue B, QValue P)
        {
            // Computes the inverses of K factored slices out of place. A holds the LU factors and
            // P the pivots from blas_lubatched, both only read, and B receives the inverses. A and
            // B must be cubes, with K > 0 square N x N slices in A, K slices in B with rows of
            // length N, and P sized K x N. A K x 1 integer status matrix is allocated on the GPU
            // and returned straight away; when the work is queued, it is filled only once the
            // queue runs f.
            BLASContext ctx;
            EnterFunction("blas_lumatinvbatched", out ctx);
            CheckCubeArg(ctx, A, 0);
            CheckCubeArg(ctx, B, 1);
            CheckIntMatrixArg(ctx, P, 2);
            bool isComplex = CheckComplexMatrixArg(ctx, A, B);
            QValue retVal = QValue.Empty;
            // Makes sure this context has a cuBLAS handle before the work is built.
            ctx.CheckInitBLAS();
            if (!isComplex)
            {

                Matrix mA = (Matrix) A;
                Matrix mB = (Matrix) B;
                Matrix mP = (Matrix) P;
                
                CheckDimensions(ctx, mA.dim1 > 0);
                CheckDimensions(ctx, mA.dim2 == mA.dim3);
                CheckDimensions(ctx, mP.dim1 == mA.dim1);
                CheckDimensions(ctx, mB.dim1 == mA.dim1);
                CheckDimensions(ctx, mB.dim3 == mA.dim2);
                CheckDimensions(ctx, mP.dim2 == System.Math.Min(mA.dim2,mA.dim3));
                // getriBatched writes one info value per slice through a device pointer, so the
                // status matrix is forced onto the GPU.
                Matrix result = ctx.engine.MatrixFactory.Alloc(AllocationFlags.ForceGPUTarget,typeof(int), new int[]{mA.dim1,1});
                retVal = result;
                
                // Same closure pattern as the other functions: A and P are pinned for reading, B
                // for read-write and the status matrix for writing.
                Func<QValue> f = () =>
                {
                    EnterFunction("blas_lumatinvbatched", out ctx);
                    using (ICommand cmd = ctx.engine.CreateCommand())
                    using (IPin aPin = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
                    using (IPin bPin = ctx.engine.PinObject(mB, ctx.target, ReadWriteModes.ReadWrite))
                    using (IPin pPin = ctx.engine.PinObject(mP, ctx.target, ReadWriteModes.Read))
                    using (IPin resPin = ctx.engine.PinObject(result, ctx.target, ReadWriteModes.Write))
                    {


                        cmd.Add(aPin);
                        cmd.Add(bPin);
                        cmd.Add(pPin);
                        cmd.Add(resPin);

                        // Separate pointer arrays are built over the factor slices and the output
                        // slices. Example: K = 2, N = 5 and an 8-byte scalar give 8 * 25 = 200
                        // bytes between pointers in both arrays when B's slices are also N x N.
                        Matrix aArray = CreateStridedPointerArray(ctx, mA.dim1, GetCUDAPointer(aPin), Marshal.SizeOf(ctx.engine.TypeEnvironment.NativeScalarType) * mA.dim2 * mA.dim3);
                        Matrix bArray = CreateStridedPointerArray(ctx, mB.dim1, GetCUDAPointer(bPin), Marshal.SizeOf(ctx.engine.TypeEnvironment.NativeScalarType) * mB.dim2 * mB.dim3);
                        using (IPin aArrayPin = ctx.engine.PinObject(aArray, ctx.target, ReadWriteModes.Read))
                        using (IPin bArrayPin = ctx.engine.PinObject(bArray, ctx.target, ReadWriteModes.Read))
                        {
                            cmd.Add(aArrayPin);
                            cmd.Add(bArrayPin);

                            // Selecting the context and binding the command's stream keeps the
                            // call in this context and in order with the command.
                            ctx.Select();
                            ctx.SetStream(GetStream(cmd));
                            if (ctx.isSinglePrecision)
                            {
                                cmd.BeginLibCall("cuBLAS", "SgetriBatched");
                                // Arguments are n = N, the factor pointer array with lda = dim3,
                                // the pivots, the output pointer array with ldc = B's dim3, the
                                // info array and batch size K. The inverses are written into B's
                                // memory through the second array, which itself is only read.
                                CheckError(CudaBlasNativeMethods.cublasSgetriBatched(ctx.blas.CublasHandle, mA.dim2, GetCUDAPointer(aArrayPin), mA.dim3, GetCUDAPointer(pPin), GetCUDAPointer(bArrayPin), mB.dim3, GetCUDAPointer(resPin), mA.dim1));
                                cmd.EndLibCall();
                            }
                            else
                            {
                                cmd.BeginLibCall("cuBLAS", "DgetriBatched");
                                CheckError(CudaBlasNativeMethods.cublasDgetriBatched(ctx.blas.CublasHandle, mA.dim2, GetCUDAPointer(aArrayPin), mA.dim3, GetCUDAPointer(pPin), GetCUDAPointer(bArrayPin), mB.dim3, GetCUDAPointer(resPin), mA.dim1));
                                cmd.EndLibCall();
                            }
                            // Drops this function's references to both temporary pointer arrays
                            // after the call has been issued.
                            aArray.Release();
                            bArray.Release();
                        }
                    }
                    return QValue.Empty;
                };
                // Without a queue, the work runs synchronously. Otherwise Schedule receives all
                // four operands with their access modes so it can order this work against other
                // work using them.
                if (ctx.globalSchedulingQueue == null)
                    f();
                else
                    ctx.globalSchedulingQueue.Schedule(ctx.engine, new QValue[] { A, B, P, retVal }, new ReadWriteModes[] { ReadWriteModes.Read, ReadWriteModes.ReadWrite, ReadWriteModes.Write, ReadWriteModes.Write }, f);

            }
            else
            {

                // Complex branch: the same checks and flow, with the complex element size and the
                // C or Z routines.
                ComplexMatrix mA = (ComplexMatrix) A;
                ComplexMatrix mB = (ComplexMatrix) B;
                Matrix mP = (Matrix) P;

                              CheckDimensions(ctx, mA.dim1 > 0);
                CheckDimensions(ctx, mA.dim2 == mA.dim3);
                CheckDimensions(ctx, mP.dim1 == mA.dim1);
                CheckDimensions(ctx, mB.dim1 == mA.dim1);
                CheckDimensions(ctx, mB.dim3 == mA.dim2);
                CheckDimensions(ctx, mP.dim2 == System.Math.Min(mA.dim2, mA.dim3));
                
                Matrix result = ctx.engine.MatrixFactory.Alloc(AllocationFlags.ForceGPUTarget,typeof(int), new int[]{mA.dim1,1});
                retVal = result;

                Func<QValue> f = () =>
                {
                    EnterFunction("blas_lumatinvbatched", out ctx);
                    using (ICommand cmd = ctx.engine.CreateCommand())
                    using (IPin aPin = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
                    using (IPin bPin = ctx.engine.PinObject(mB, ctx.target, ReadWriteModes.ReadWrite))
                    using (IPin pPin = ctx.engine.PinObject(mP, ctx.target, ReadWriteModes.Read))
                    using (IPin resPin = ctx.engine.PinObject(result, ctx.target, ReadWriteModes.Write))
                    {
                        cmd.Add(aPin);
                        cmd.Add(bPin);
                        cmd.Add(pPin);
                        cmd.Add(resPin);

                        // Slice strides use the complex element size, as in the other complex
                        // branches.
                        Matrix aArray = CreateStridedPointerArray(ctx, mA.dim1, GetCUDAPointer(aPin), Marshal.SizeOf(ctx.engine.TypeEnvironment.NativeComplexType) * mA.dim2 * mA.dim3);
                        Matrix bArray = CreateStridedPointerArray(ctx, mB.dim1, GetCUDAPointer(bPin), Marshal.SizeOf(ctx.engine.TypeEnvironment.NativeComplexType) * mB.dim2 * mB.dim3);
                        using (IPin aArrayPin = ctx.engine.PinObject(aArray, ctx.target, ReadWriteModes.Read))
                        using (IPin bArrayPin = ctx.engine.PinObject(bArray, ctx.target, ReadWriteModes.Read))
                        {
                            cmd.Add(aArrayPin);
                            cmd.Add(bArrayPin);

                            
                            ctx.Select();
                            ctx.SetStream(GetStream(cmd));
                            // Single precision picks the C routine; any other scalar type uses Z.
                            if (ctx.isSinglePrecision)
                            {
                                cmd.BeginLibCall("cuBLAS", "CgetriBatched");
                                CheckError(CudaBlasNativeMethods.cublasCgetriBatched(ctx.blas.CublasHandle, mA.dim2, GetCUDAPointer(aArrayPin), mA.dim3, GetCUDAPointer(pPin), GetCUDAPointer(bArrayPin), mB.dim3, GetCUDAPointer(resPin), mA.dim1));
                                cmd.EndLibCall();
                            }
                            else
                            {
                                cmd.BeginLibCall("cuBLAS", "ZgetriBatched");
                                CheckError(CudaBlasNativeMethods.cublasZgetriBatched(ctx.blas.CublasHandle, mA.dim2, GetCUDAPointer(aArrayPin), mA.dim3, GetCUDAPointer(pPin), GetCUDAPointer(bArrayPin), mB.dim3, GetCUDAPointer(resPin), mA.dim1));
                                cmd.EndLibCall();
                            }
                            aArray.Release();
                            bArray.Release();
                        }
                    }
                    return QValue.Empty;
                };
                // Runs at once or is queued, exactly as in the real branch.
                if (ctx.globalSchedulingQueue == null)
                    f();
                else
                    ctx.globalSchedulingQueue.Schedule(ctx.engine, new QValue[] { A, B, P, retVal }, new ReadWriteModes[] { ReadWriteModes.Read, ReadWriteModes.ReadWrite, ReadWriteModes.Write, ReadWriteModes.Write }, f);

            }

            // Returns the status matrix, which is valid only once the work has run.
            return retVal;
        }

        /// <summary>
        /// Turns any cuBLAS status other than Success into a CudaBlasException carrying that
        /// status, so a failed call aborts the surrounding work instead of going unnoticed.
        /// </summary>
        static void CheckError(GASS.CUDA.BLAS.CublasStatus cublasStatus)
        {
            if (cublasStatus != CublasStatus.Success)
                throw new CudaBlasException(cublasStatus);
        }

        /// <summary>
        /// Sets up per-context state for an engine. It does nothing when the engine is null, and it
        /// returns early when the engine reports its supported targets without NVidia_CUDA; if the
        /// engine does not answer that query, setup goes ahead. It then creates one BLASContext per
        /// context index, all sharing the same CUDA wrapper.
        /// </summary>
        public static void run(IComputationEngine engine, IEvaluationStack stack)
        {
            if (engine != null)
            {
                object supportedTargets;
                if (engine.QueryProperty(EngineProperties.SupportedPlatformTargets, 0, out supportedTargets))
                {
                    if (!((PlatformTargets)supportedTargets).HasFlag(PlatformTargets.NVidia_CUDA))
                        return;
                }

                // Defaults to a single context when the engine gives no count.
                int numCtx = 1;
                object ncd;
                if (engine.QueryProperty(EngineProperties.CUDANumContexts, 0, out ncd))
                    numCtx = (int)ncd;

                try
                {

                    object o;
                    // The CUDA wrapper is shared by all contexts; only the context handle differs
                    // per index.
                    engine.QueryProperty(EngineProperties.CUDAContext, 0, out o);
                    GASS.CUDA.CUDA cuda = (GASS.CUDA.CUDA)o;
                    // Assigned before the loop, so if any constructor throws, the catch below
                    // resets _contexts to null rather than leaving a partly filled array.
                    _contexts = new BLASContext[numCtx];

                    for (int i = 0; i < numCtx; i++)
                    {
                        engine.QueryProperty(EngineProperties.CUDAContextHandle, i, out o);
                        _contexts[i] = new BLASContext(engine, cuda, (GASS.CUDA.Types.CUcontext)o, i);
                    }
                    // Each constructor selected its own context, leaving the last one current.
                    // With several contexts, context 0 is selected again so later work starts
                    // there; with one, that context is already current.
                    if (numCtx > 1)
                        _contexts[0].Select();
                }
                catch (Exception e)
                {
                    // A setup failure is only written to the console, and with _contexts null no
                    // context is available afterwards.
                    Console.WriteLine("Error occured while trying to initialize cuDNN: " + e.Message);
                    _contexts = null;
                }

            }


        }
        /// <summary>
        /// Disposes every context, releasing its cuBLAS and solver handles, then clears the array.
        /// Calling it again, or before run, does nothing.
        /// </summary>
        public static void cleanup()
        {

            if (_contexts != null)
            {
                foreach (var ctx in _contexts)
                    ctx.Dispose();
                _contexts = null;
            }
        }

       


    }
}
