/*
 * Exposes GPU linear-algebra routines to the scripting runtime: Hermitian transpose, batched
 * inversion of small square matrices, a triangular solve with one right-hand side, and singular
 * value decomposition. Each entry point follows the same path. It calls EnterFunction to get a
 * BLASContext, checks its arguments, and builds a lambda that pins the buffers, adds them to a
 * command, selects the context and binds the library to the command's stream before the cuBLAS or
 * cuSolver call. If context.globalSchedulingQueue is null the lambda runs at once; otherwise it is
 * handed to the queue together with each operand's read/write mode, so the queue can order it
 * against other work on the same values.
 */
using System;

using Quasar.Computations;
using Quasar.Computations.Math;
using System.Runtime.InteropServices;

using GASS.CUDA;
using GASS.CUDA.Types;
using GASS.CUDA.BLAS;
using cuComplex = GASS.CUDA.Types.cuFloatComplex;
using cuDoubleComplex = GASS.CUDA.Types.cuDoubleComplex;

using ComponentModel = System.ComponentModel;

namespace Quasar.Computations.Runtime
{
    /// <summary>
    /// The BLAS class provides an interface to high-level functions in the cuBLAS / BLAS library.
    /// </summary>
    public static partial class BLAS
    {
        #region blas_hermtranspose, blas_squaretransposeinplace

        /// <summary>
        /// Returns a new matrix b holding the Hermitian transpose of a, computed by
        /// blas_transpose_helper with its last argument set to true; a itself is only read.
        /// </summary>
        [ComponentModel.Category("Linear algebra/BLAS")]
        [ComponentModel.Description("Function: blas_hermtranspose\n\nCalculates the Hermitian transpose of the matrix X using the cuBLAS/BLAS library.\n\nUsage:\n: function [Y] = blas_hermtranspose(X)\n\nParameters:\nX - the input matrix\n\nReturns:\nY - the Hermitian transposed output matrix\n\nNotes:\n* The function supports both a real-valued and complex-valued input argument.\n\nSee also:\n<blas_transpose>\n")]
        [Function(flags = BuiltInFunctionFlags.Default)]
        public static QValue blas_hermtranspose(QValue a)
        {
            BLASContext context;
            EnterFunction("blas_hermtranspose", out context);

            CheckMatrixArg(context, a, 0);
            // b is allocated without initial contents and is returned straight away, so when the
            // work is queued its values exist only once the scheduled lambda has run.
            QValue b = uninit_size(context, a, true);

            // Without a scheduling queue the transpose runs synchronously on this thread; with
            // one, it is deferred and only the output reference is returned.
            if (context.globalSchedulingQueue == null)
                blas_transpose_helper(context, a, b, true);
            else
            {
                // Declaring a as Read and b as Write lets the queue order this transpose after
                // earlier writers of a and before later readers of b.
                context.globalSchedulingQueue.Schedule(
                    context.engine, new QValue[] { a, b },
                    new ReadWriteModes[] { ReadWriteModes.Read, ReadWriteModes.Write },
                    () =>
                    {
                        // Re-entering assigns a fresh context to the captured variable when the
                        // queued lambda actually runs, which may be after this method has
                        // returned.
                        EnterFunction("blas_hermtranspose", out context);
                        blas_transpose_helper(context, a, b, true);
                        return QValue.Empty;
                    }
                );
            }

            return b;
        }
        #endregion

        #region BLAS_MAT_INV_BATCHED

        /// <summary>
        /// Inverts each N x N slice of the K x N x N cube X into the matching slice of Y with
        /// cuBLAS matinvBatched, and returns a K-element int vector of per-matrix status codes.
        /// Real and complex inputs take separate but parallel branches that differ only in the
        /// element type, its byte size and the cuBLAS routine prefix.
        /// </summary>
        [ComponentModel.Category("Linear algebra/BLAS")]
        [ComponentModel.Description("Function: blas_matinvbatched\n\nCalculates the matrix inverse of a stacked set of input matrices, using the\ncuBLAS library.\n\nUsage:\n: function [y : vec[int]] = blas_matinvbatched(X, Y)\n\nParameters:\nX - the input matrices (a cube of dimensions K x N x N), where K is the batch size\nY - the output matrices (a cube of dimensions K x N x N), where K is the batch size\n\nReturns:\nresult - a vector indicating the result of the operation for\nevery matrix in the batch. If result[i]==0, the matrix inversion was successful,\notherwise if result[i]>0 the value indicates a singularity at the specified row/column.\n\nRemarks:\n* the function supports only matrices with N<32. For larger matrices, use <blas_lu>\nand <blas_lumatinvbatched>.\n* the function is mostly efficient when K is large\n* the function supports both real-valued and complex-valued arguments,\nhowever real-valued and complex-valued arguments should not be mixed within\none function call.\n\nExample:\n:N = 16\n:K = 1024\n:X = zeros(K, N, N)\n:Y = zeros(K, N, N)\n:for k = 0..K - 1\n:A = randn(N, N) * 10\n:X[k,:,:] = transpose(A) * A\n:endfor\n:P = blas_matinvbatched(X, Y)\n\nSee also:\n<blas_lu>, <blas_lumatinvbatched>\n")]
        [Function(flags = BuiltInFunctionFlags.HasSideEffects)]
        public static QValue blas_matinvbatched(QValue X, QValue Y)
        {
            BLASContext context;
            EnterFunction("blas_matinvbatched", out context);

            CheckCubeArg(context, X, 0);
            CheckCubeArg(context, Y, 0);

            // Picks the real or the complex branch from X and Y together, so both must be of the
            // same kind.
            bool isComplex = CheckComplexMatrixArg(context, new QValue[] { X, Y });

            QValue z = QValue.Empty;

            if (!isComplex)
            {
                Matrix mX = (Matrix)X;
                Matrix mY = (Matrix)Y;

                // The batch must be non-empty, each slice must be square (dim2 == dim3), and Y
                // must have exactly the same K x N x N shape as X.
                CheckDimensions(context, mX.dim1 > 0);
                CheckDimensions(context, mX.dim2 == mX.dim3);
                CheckDimensions(context, mX.dim1 == mY.dim1 && mX.dim2 == mY.dim2 && mX.dim3 == mY.dim3);

                int n = mX.dim2;
                // In this real-valued branch N = 32 still passes; only N above 32 is rejected.
                if (n > 32)
                    ThrowArgumentException(context, "Matrix size should be less or equal than 32 for this function!");

                // The cuBLAS handle is initialised here, before allocation and scheduling, so the
                // lambda can use context.blas.CublasHandle directly.
                context.CheckInitBLAS();

                // The status vector has one int per batch entry (mX.dim1 = K) and is forced onto
                // the GPU because cuBLAS writes it there.
                Matrix mZ = context.engine.MatrixFactory.Alloc(AllocationFlags.ForceGPUTarget, typeof(int), mX.dim1);
                z = mZ;

                // All device work sits in this lambda so the same code serves both the immediate
                // and the queued path.
                var fnc = new Func<QValue>(() =>
                {
                    EnterFunction("blas_matinvbatched", out context);
                    using (ICommand cmd = context.engine.CreateCommand())
                    using (var mX_ptr = context.engine.PinObject(mX, context.target, ReadWriteModes.Read))
                    using (var mY_ptr = context.engine.PinObject(mY, context.target, ReadWriteModes.ReadWrite))
                    using (var mZ_ptr = context.engine.PinObject(mZ, context.target, ReadWriteModes.Write))
                    {
                        // Adding the pinned handles to cmd ties their lifetime and synchronisation
                        // to this command.
                        cmd.Add(mX_ptr);
                        cmd.Add(mY_ptr);
                        cmd.Add(mZ_ptr);

                        // allocate pointer array
                        Matrix mXpa = CreateStridedPointerArray(context, mX.dim1, GetCUDAPointer(mX_ptr), Marshal.SizeOf(context.engine.TypeEnvironment.NativeScalarType) * mX.dim2 * mX.dim3);
                        // The stride is the byte size of one N x N slice: with a 4-byte scalar and
                        // N = 16 it is 4 * 16 * 16 = 1024 bytes, so slice k begins 1024 * k bytes
                        // after the base pointer of X (or of Y for this array).
                        Matrix mYpa = CreateStridedPointerArray(context, mY.dim1, GetCUDAPointer(mY_ptr), Marshal.SizeOf(context.engine.TypeEnvironment.NativeScalarType) * mY.dim2 * mY.dim3);

                        // The two pointer arrays are themselves device buffers that cuBLAS reads,
                        // so they are pinned and added to the command like the data they point
                        // into.
                        using (var mXpa_ptr = context.engine.PinObject(mXpa, context.target, ReadWriteModes.Read))
                        using (var mYpa_ptr = context.engine.PinObject(mYpa, context.target, ReadWriteModes.Read))
                        {
                            cmd.Add(mXpa_ptr);
                            cmd.Add(mYpa_ptr);

                            // The context must be selected before the stream is set, so that the
                            // cuBLAS call is issued on this command's stream.
                            context.Select();
                            context.SetStream(GetStream(cmd));

                            if (context.isSinglePrecision)
                            {
                                cmd.BeginLibCall("cuBLAS", "cublasSmatinvBatched");
                                // The arguments are: matrix size n, the array of input slice
                                // pointers with leading dimension n, the array of output slice
                                // pointers with leading dimension n, the status vector, and the
                                // batch count K; a nonzero status for a slice marks a singularity,
                                // as described above.
                                CheckError(CudaBlasNativeMethods.cublasSmatinvBatched(context.blas.CublasHandle, n, GetCUDAPointer(mXpa_ptr), n, GetCUDAPointer(mYpa_ptr), n, GetCUDAPointer(mZ_ptr), mX.dim1));
                                cmd.EndLibCall();
                            }
                            else
                            {
                                cmd.BeginLibCall("cuBLAS", "cublasDmatinvBatched");
                                CheckError(CudaBlasNativeMethods.cublasDmatinvBatched(context.blas.CublasHandle, n, GetCUDAPointer(mXpa_ptr), n, GetCUDAPointer(mYpa_ptr), n, GetCUDAPointer(mZ_ptr), mX.dim1));
                                cmd.EndLibCall();
                            }

                            // The temporary pointer arrays are released once the call has been
                            // issued; they are built again on every run of the lambda.
                            mXpa.Release();
                            mYpa.Release();
                        }
                    }
                    return QValue.Empty;
                });

                // Queued mode lists X as Read, Y as ReadWrite and z as Write, matching the pin
                // modes used inside the lambda.
                if (context.globalSchedulingQueue == null)
                    fnc();
                else
                    context.globalSchedulingQueue.Schedule(
                        context.engine, new QValue[] { X, Y, z },
                        new ReadWriteModes[] { ReadWriteModes.Read, ReadWriteModes.ReadWrite, ReadWriteModes.Write },
                        fnc);
            }
            else
            {
                ComplexMatrix mX = (ComplexMatrix)X;
                ComplexMatrix mY = (ComplexMatrix)Y;

                CheckDimensions(context, mX.dim1 > 0);
                CheckDimensions(context, mX.dim2 == mX.dim3);
                CheckDimensions(context, mX.dim1 == mY.dim1 && mX.dim2 == mY.dim2 && mX.dim3 == mY.dim3);

                int n = mX.dim2;
                // The complex branch is stricter than the real one: it rejects N = 32 as well, so
                // only N up to 31 passes.
                if (n >= 32)
                    ThrowArgumentException(context, "Matrix size should be smaller than 32 for this function!");

                context.CheckInitBLAS();

                // The status vector stays an int Matrix even in the complex branch, because
                // statuses are integers.
                Matrix mZ = context.engine.MatrixFactory.Alloc(AllocationFlags.ForceGPUTarget, typeof(int), mX.dim1);
                z = mZ;

                var fnc = new Func<QValue>(() =>
                {
                    EnterFunction("blas_matinvbatched", out context);
                    using (var mX_ptr = context.engine.PinObject(mX, context.target, ReadWriteModes.Read))
                    using (var mY_ptr = context.engine.PinObject(mY, context.target, ReadWriteModes.ReadWrite))
                    using (var mZ_ptr = context.engine.PinObject(mZ, context.target, ReadWriteModes.Write))
                    using (ICommand cmd = context.engine.CreateCommand())
                    {
                        cmd.Add(mX_ptr);
                        cmd.Add(mY_ptr);
                        cmd.Add(mZ_ptr);

                        // allocate pointer array
                        Matrix mXpa = CreateStridedPointerArray(context, mX.dim1, GetCUDAPointer(mX_ptr), Marshal.SizeOf(context.engine.TypeEnvironment.NativeComplexType) * mX.dim2 * mX.dim3);
                        // The stride uses the byte size of the native complex type, which is the
                        // element type of ComplexMatrix slices.
                        Matrix mYpa = CreateStridedPointerArray(context, mY.dim1, GetCUDAPointer(mY_ptr), Marshal.SizeOf(context.engine.TypeEnvironment.NativeComplexType) * mY.dim2 * mY.dim3);

                        using (var mXpa_ptr = context.engine.PinObject(mXpa, context.target, ReadWriteModes.Read))
                        using (var mYpa_ptr = context.engine.PinObject(mYpa, context.target, ReadWriteModes.Read))
                        {
                            cmd.Add(mXpa_ptr);
                            cmd.Add(mYpa_ptr);

                            context.Select();
                            context.SetStream(GetStream(cmd));

                            if (context.isSinglePrecision)
                            {
                                cmd.BeginLibCall("cuBLAS", "cublasCmatinvBatched");
                                // The complex routines take the same argument layout as the real
                                // ones; only the C (single) or Z (double) prefix changes.
                                CheckError(CudaBlasNativeMethods.cublasCmatinvBatched(context.blas.CublasHandle, n, GetCUDAPointer(mXpa_ptr), n, GetCUDAPointer(mYpa_ptr), n, GetCUDAPointer(mZ_ptr), mX.dim1));
                                cmd.EndLibCall();
                            }
                            else
                            {
                                cmd.BeginLibCall("cuBLAS", "cublasZmatinvBatched");
                                CheckError(CudaBlasNativeMethods.cublasZmatinvBatched(context.blas.CublasHandle, n, GetCUDAPointer(mXpa_ptr), n, GetCUDAPointer(mYpa_ptr), n, GetCUDAPointer(mZ_ptr), mX.dim1));
                                cmd.EndLibCall();
                            }

                            // As in the real branch, the pointer arrays are released right after
                            // the call.
                            mXpa.Release();
                            mYpa.Release();
                        }
                    }
                    return QValue.Empty;
                });

                // The dependency list and modes are the same as in the real branch.
                if (context.globalSchedulingQueue == null)
                    fnc();
                else
                    context.globalSchedulingQueue.Schedule(
                        context.engine, new QValue[] { X, Y, z },
                        new ReadWriteModes[] { ReadWriteModes.Read, ReadWriteModes.ReadWrite, ReadWriteModes.Write },
                        fnc);
            }

            // z is returned straight away; in queued mode its status values are valid only after
            // the scheduled inversion has completed.
            return z;
        }
        #endregion


        #region blas_trsv, blas_ztrsv

        /// <summary>
        /// Solves op(A) x = b for one right-hand side with cuBLAS trsv. b is copied first and the
        /// solution overwrites that copy, which is returned; b is left unchanged.
        /// </summary>
        [ComponentModel.Category("Linear algebra/BLAS")]
        [ComponentModel.Description("Function: blas_trsv\n\nSolves a triangular system of equations with a single right-hand side\nusing the cuBLAS / BLAS library:\n: op(A)X = B\nwhere\n: op(A) = At ? transpose(A) : A\n\nUsage:\n: function [X] = blas_trsv(A, B, up, At, diagUnity)\n\nParameters:\nA - the system matrix\nB - an input vector for the right-hand side of the linear system\nup - indicates whether A is an upper triangular matrix (up==true) or\na lower triangular matrix (up==false)\nAt - boolean indicating whether to transpose A\ndiagUnity - indicates that the diagonal of A should be replaced by ones\n(without actually performing this operation).\n\nReturns:\nX - a reference to the solution vector\n\nNotes:\n* the function supports both real-valued and complex-valued arguments,\nhowever real-valued and complex-valued arguments should not be mixed within\none function call.\n* the matrix A must be square and a upper or lower triangular matrix depending\non the parameter 'up'. Other non-zero elements outside the triangle are not\naccessed by the function.\n* if diagUnity==true, the diagonal elements of A are not accessed.\n")]
        [Function(flags = BuiltInFunctionFlags.Default)]
        public static QValue blas_trsv(QValue A, QValue b, QValue qvUp, QValue At, QValue qvDiagUnity)
        {
            BLASContext context;

            bool up, tranA, diagUnity;

            EnterFunction("blas_trsv", out context);

            CheckMatrixArg(context, A, 0);
            CheckVectorArg(context, b, 1);
            CheckBoolVal(context, qvUp, 2, out up);
            CheckBoolVal(context, At, 3, out tranA);
            CheckBoolVal(context, qvDiagUnity, 4, out diagUnity);

            bool isComplexTr = CheckComplexMatrixArg(context, new QValue[] { A, b });
            // trsv works in place on its vector, so the copy x serves as both the right-hand side
            // and the result buffer.
            QValue x = CoreLibrary.copy(b);

            if (!isComplexTr)
            {
                Matrix mA = (Matrix)A;
                Matrix mX = (Matrix)x;

                // The vector length must equal A's row count when A is transposed and its column
                // count otherwise. For a 3 x 3 A, b must have 3 elements in either case.
                CheckDimensions(context, (tranA ? mA.dim1 : mA.dim2) == mX.numel);

                var fnc = new Func<QValue>(() =>
                {
                    // Refreshes the captured context at execution time, as the lambda may be
                    // queued.
                    EnterFunction("blas_trsv", out context);

                    using (ICommand cmd = context.engine.CreateCommand())
                    using (var mA_ptr = context.engine.PinObject(mA, context.target, ReadWriteModes.Read))
                    using (var mX_ptr = context.engine.PinObject(mX, context.target, ReadWriteModes.ReadWrite))
                    {
                        cmd.Add(mA_ptr);
                        cmd.Add(mX_ptr);

                        context.Select();
                        // Binds cuBLAS to this command's stream after selecting the context, so
                        // the solve is ordered with the command's other work.
                        context.SetStream(GetStream(cmd));

                        if (context.isSinglePrecision)
                        {
                            cmd.BeginLibCall("cuBLAS", "cublasStrsv_v2");
                            // cuBLAS reads A column-major with leading dimension mA.dim2, the row
                            // length, so it sees the transpose of the stored matrix. For that
                            // reason up maps to FillMode.Lower and At maps to NonTranspose, which
                            // together give op(A) as requested; n is the vector length, narrowed
                            // to int by Math2.LongToInt, and the vector stride is 1.
                            CheckError(CudaBlasNativeMethods.cublasStrsv_v2(context.blas.CublasHandle, up ? FillMode.Lower : FillMode.Upper, tranA ? Operation.NonTranspose : Operation.Transpose, diagUnity ? DiagType.Unity : DiagType.NonUnity, Math2.LongToInt(mX.numel), GetCUDAPointer(mA_ptr), mA.dim2, GetCUDAPointer(mX_ptr), 1));
                            cmd.EndLibCall();
                        }
                        else
                        {
                            cmd.BeginLibCall("cuBLAS", "cublasDtrsv_v2");
                            CheckError(CudaBlasNativeMethods.cublasDtrsv_v2(context.blas.CublasHandle, up ? FillMode.Lower : FillMode.Upper, tranA ? Operation.NonTranspose : Operation.Transpose, diagUnity ? DiagType.Unity : DiagType.NonUnity, Math2.LongToInt(mX.numel), GetCUDAPointer(mA_ptr), mA.dim2, GetCUDAPointer(mX_ptr), 1));
                            cmd.EndLibCall();
                        }
                    }
                    return QValue.Empty;
                });

                // Queued mode marks A as Read and x as ReadWrite, because trsv both reads and
                // overwrites x.
                if (context.globalSchedulingQueue == null)
                    fnc();
                else
                    context.globalSchedulingQueue.Schedule(
                        context.engine, new QValue[] { A, x },
                        new ReadWriteModes[] { ReadWriteModes.Read, ReadWriteModes.ReadWrite },
                        fnc);
            }
            else
            {
                ComplexMatrix mA = (ComplexMatrix)A;
                ComplexMatrix mX = (ComplexMatrix)x;

                // Same dimension rule as the real branch, applied to the complex operands.
                CheckDimensions(context, (tranA ? mA.dim1 : mA.dim2) == mX.numel);

                var fnc = new Func<QValue>(() =>
                {
                    EnterFunction("blas_trsv", out context);

                    using (ICommand cmd = context.engine.CreateCommand())
                    using (var mA_ptr = context.engine.PinObject(mA, context.target, ReadWriteModes.Read))
                    using (var mX_ptr = context.engine.PinObject(mX, context.target, ReadWriteModes.ReadWrite))
                    {
                        cmd.Add(mA_ptr);
                        cmd.Add(mX_ptr);

                        context.Select();
                        context.SetStream(GetStream(cmd));

                        if (context.isSinglePrecision)
                        {
                            cmd.BeginLibCall("cuBLAS", "cublasCtrsv_v2");
                            // The complex solve passes the same inverted fill-mode and operation
                            // mapping as the real path.
                            CheckError(CudaBlasNativeMethods.cublasCtrsv_v2(context.blas.CublasHandle, up ? FillMode.Lower : FillMode.Upper, tranA ? Operation.NonTranspose : Operation.Transpose, diagUnity ? DiagType.Unity : DiagType.NonUnity, Math2.LongToInt(mX.numel), GetCUDAPointer(mA_ptr), mA.dim2, GetCUDAPointer(mX_ptr), 1));
                            cmd.EndLibCall();
                        }
                        else
                        {
                            cmd.BeginLibCall("cuBLAS", "cublasZtrsv_v2");
                            CheckError(CudaBlasNativeMethods.cublasZtrsv_v2(context.blas.CublasHandle, up ? FillMode.Lower : FillMode.Upper, tranA ? Operation.NonTranspose : Operation.Transpose, diagUnity ? DiagType.Unity : DiagType.NonUnity, Math2.LongToInt(mX.numel), GetCUDAPointer(mA_ptr), mA.dim2, GetCUDAPointer(mX_ptr), 1));
                            cmd.EndLibCall();
                        }
                    }
                    return QValue.Empty;
                });

                if (context.globalSchedulingQueue == null)
                    fnc();
                else
                    context.globalSchedulingQueue.Schedule(
                        context.engine, new QValue[] { A, x },
                        new ReadWriteModes[] { ReadWriteModes.Read, ReadWriteModes.ReadWrite },
                        fnc);
            }

            // x is returned at once; when the solve is queued, its contents are valid only after
            // the queued work has run.
            return x;
        }
        #endregion

        #region blas_gesvd, blas_zgesvd

        /// <summary>
        /// Computes the SVD of A with cuSolver gesvd, writing the singular values into S and the
        /// factors into U and VT, and returns cuSolver's integer info value. It allocates a 1 x 1
        /// int info buffer plus two workspaces, runs the decomposition, and reads the info value
        /// back to the host. Because cuSolver sees the row-major buffer of A as its transpose, both
        /// the dimensions and the U/VT outputs are passed swapped.
        /// </summary>
        [ComponentModel.Category("Linear algebra/BLAS")]
        [ComponentModel.Description("Function: blas_gesvd\n\nCalculates the singular value decomposition of the matrix A, using the\ncuSolver library:\n: A = U * S * VH\n\nUsage:\n: function [result] = blas_gesvd(A, S, U, VH)\n\nParameters:\nA - input matrix A of dimensions m x n\nS - ouput vector S of length max(m, n), corresponding to the diagonal elements of the singular value matrix\nU - output matrix U of dimensions m x m\nVH - the Hermitian transpose of the output matrix V, with dimensions n x n\n\nReturns:\nresult - result==0 if successful. if result>0, the values indicates how\nmany superdiagonals of an intermediate bidiagonal form did not converge to zero.\n\nNotes:\n* blas_gesvd only supports m >= n\n* the function supports both real-valued and complex-valued arguments,\nhowever real-valued and complex-valued arguments should not be mixed within\none function call.\n* the function overwrites the input matrix A\n\nExample::A = randn(4,6):n = max(size(A,0),size(A,1)):U = zeros(size(A,0),n):Vt = zeros(n,size(A,1)):S = zeros(n):print blas_gesvd(A, S, U, Vt)")]
        [Function(flags = BuiltInFunctionFlags.HasSideEffects)]
        public static QValue blas_gesvd(QValue A, QValue S, QValue U, QValue VT)
        {
            BLASContext context;

            EnterFunction("blas_gesvd", out context);

            CheckMatrixArg(context, A, 0);
            // S must be a real vector even for complex A, since singular values are real.
            CheckRealVectorArg(context, S, 1);
            CheckMatrixArg(context, U, 2);
            CheckMatrixArg(context, VT, 3);

            bool isComplex = CheckComplexMatrixArg(context, new QValue[] { A, U, VT });

            QValue retVal = QValue.Empty;
            
            // The dense solver must be initialised before the buffer-size queries below, which go
            // through context.solveDense.
            context.CheckInitSolve();

            int workspaceSize;

            if (!isComplex)
            {
                Matrix mA = (Matrix)A;
                Matrix mS = (Matrix)S;
                Matrix mU = (Matrix)U;
                Matrix mVT = (Matrix)VT;

                // Shape rules: U has A's row count, VT has A's column count, and S's length equals
                // U's column count and VT's row count. For a 4 x 6 A, S of length 6, U of 4 x 6
                // and VT of 6 x 6 all pass.
                CheckDimensions(context, mU.dim1 == mA.dim1);
                CheckDimensions(context, mVT.dim2 == mA.dim2);
                CheckDimensions(context, mS.numel == mU.dim2 && mS.numel == mVT.dim1);

                // The size query takes (dim2, dim1), the dimensions of the transposed view that
                // cuSolver actually decomposes.
                if (context.isSinglePrecision)
                    workspaceSize = context.solveDense.GesvdBufferSizeFloat(mA.dim2, mA.dim1);
                else
                    workspaceSize = context.solveDense.GesvdBufferSizeDouble(mA.dim2, mA.dim1);

                // The 1 x 1 int matrix is the device-side info output of gesvd; AutoReleasable
                // wraps it so that it is released when this block ends.
                using (var retVal_ = new AutoReleasable<Matrix>(context.engine.MatrixFactory.Alloc(AllocationFlags.ForceGPUTarget, typeof(int), 1, 1)))
                using (Matrix workSpaceMtx = context.engine.MatrixFactory.Alloc(AllocationFlags.ForceGPUTarget, context.engine.TypeEnvironment.NativeScalarType, 1, workspaceSize))
                using (Matrix RworkSpaceMtx = context.engine.MatrixFactory.Alloc(AllocationFlags.ForceGPUTarget, context.engine.TypeEnvironment.NativeScalarType, 1, 5 * System.Math.Min(mA.dim1, mA.dim2)))
                {
                var fnc = new Func<QValue>(() =>
                {
                    EnterFunction("blas_gesvd", out context);

                    // The solver is checked again inside the lambda because the context was just
                    // re-obtained by EnterFunction.
                    context.CheckInitSolve();

                    using (ICommand cmd = context.engine.CreateCommand())
                    using (var mU_ptr = context.engine.PinObject(mU, context.target, ReadWriteModes.ReadWrite))
                    using (var mVT_ptr = context.engine.PinObject(mVT, context.target, ReadWriteModes.ReadWrite))
                    using (var mS_ptr = context.engine.PinObject(mS, context.target, ReadWriteModes.Write))
                    using (var mA_ptr = context.engine.PinObject(mA, context.target, ReadWriteModes.Read))
                    using (var workSpaceMtx_ptr = context.engine.PinObject(workSpaceMtx, context.target, ReadWriteModes.ReadWrite))
                    using (var RworkSpaceMtx_ptr = context.engine.PinObject(RworkSpaceMtx, context.target, ReadWriteModes.ReadWrite))
                    using (var retVal_ptr = context.engine.PinObject(retVal_.Value, context.target, ReadWriteModes.Write))
                    {
                        cmd.Add(mU_ptr);
                        cmd.Add(mVT_ptr);
                        cmd.Add(mS_ptr);
                        cmd.Add(mA_ptr);
                        cmd.Add(workSpaceMtx_ptr);
                        cmd.Add(RworkSpaceMtx_ptr);
                        cmd.Add(retVal_ptr);

                        context.Select();
                        // Here the stream is set on the cuSolver object rather than on the BLAS
                        // context, because this call goes through solveDense.
                        context.solveDense.SetStream(GetStream(cmd));

                        if (context.isSinglePrecision)
                        {
                            cmd.BeginLibCall("cuSolver", "Sgesvd");
                            // With m = dim2 and n = dim1, cuSolver decomposes A^T = V S U^T. Its U
                            // output is written into mVT's buffer and its VT output into mU's
                            // buffer, each with a leading dimension equal to that matrix's dim2.
                            // Read back row-major, these buffers hold exactly VT and U. The 'A',
                            // 'A' job codes request all columns of both factors.
                            context.solveDense.Gesvd(
                                'A', 'A', mA.dim2, mA.dim1, GetCUDAPointer<float>(mA_ptr, -1), mA.dim2, GetCUDAPointer<float>(mS_ptr, -1), GetCUDAPointer<float>(mVT_ptr, -1), mVT.dim2, GetCUDAPointer<float>(mU_ptr, -1), mU.dim2,
                                GetCUDAPointer<float>(workSpaceMtx_ptr, -1), workspaceSize, GetCUDAPointer<float>(RworkSpaceMtx_ptr, -1), GetCUDAPointer<int>(retVal_ptr, -1));
                            cmd.EndLibCall();
                        }
                        else
                        {
                            cmd.BeginLibCall("cuSolver", "Dgesvd");
                            context.solveDense.Gesvd(
                                'A', 'A', mA.dim2, mA.dim1, GetCUDAPointer<double>(mA_ptr, -1), mA.dim2, GetCUDAPointer<double>(mS_ptr, -1), GetCUDAPointer<double>(mVT_ptr, -1), mVT.dim2, GetCUDAPointer<double>(mU_ptr, -1), mU.dim2,
                                GetCUDAPointer<double>(workSpaceMtx_ptr, -1), workspaceSize, GetCUDAPointer<double>(RworkSpaceMtx_ptr, -1), GetCUDAPointer<int>(retVal_ptr, -1));
                            cmd.EndLibCall();
                        }

                        // BeginRead brings the info value into host-readable memory, so element 0
                        // can be returned as the function's result.
                        retVal_.Value.BeginRead();
                        return (QValue)retVal_.Value[0];
                    }
                });

                // Unlike the Schedule calls elsewhere, the lambda's return value becomes retVal
                // here, and the workspaces are disposed when the enclosing using block ends right
                // afterwards.
                if (context.globalSchedulingQueue != null)
                    retVal = context.globalSchedulingQueue.LaunchImmediately(
                        context.engine, new QValue[] { U, VT, S, A, workSpaceMtx, RworkSpaceMtx },
                        new ReadWriteModes[] { ReadWriteModes.ReadWrite, ReadWriteModes.ReadWrite, ReadWriteModes.Write, ReadWriteModes.Read, ReadWriteModes.ReadWrite, ReadWriteModes.Read },
                        fnc);
                else
                    retVal = fnc();
                }
            }
            else
            {
                ComplexMatrix mA = (ComplexMatrix)A;
                // S stays a real Matrix in the complex branch, and its pointer below is typed
                // float or double to match.
                Matrix mS = (Matrix)S;
                ComplexMatrix mU = (ComplexMatrix)U;
                ComplexMatrix mVT = (ComplexMatrix)VT;

                CheckDimensions(context, mU.dim1 == mA.dim1);
                CheckDimensions(context, mVT.dim2 == mA.dim2);
                CheckDimensions(context, mS.numel == mU.dim2 && mS.numel == mVT.dim1);

                // Complex buffer sizes are queried separately for single and double precision,
                // again with the transposed dimensions.
                if (context.isSinglePrecision)
                    workspaceSize = context.solveDense.GesvdBufferSizeFloatComplex(mA.dim2, mA.dim1);
                else
                    workspaceSize = context.solveDense.GesvdBufferSizeDoubleComplex(mA.dim2, mA.dim1);

                using (var retVal_ = new AutoReleasable<Matrix>(context.engine.MatrixFactory.Alloc(AllocationFlags.ForceGPUTarget, typeof(int), 1, 1)))
                using (Matrix workSpaceMtx = context.engine.MatrixFactory.Alloc(AllocationFlags.ForceGPUTarget, context.engine.TypeEnvironment.NativeComplexType, 1, workspaceSize))
                using (Matrix RworkSpaceMtx = context.engine.MatrixFactory.Alloc(AllocationFlags.ForceGPUTarget, context.engine.TypeEnvironment.NativeScalarType, 1, 5 * System.Math.Min(mA.dim1, mA.dim2)))
                {
                var fnc = new Func<QValue>(() =>
                {
                    EnterFunction("blas_gesvd", out context);

                    context.CheckInitSolve();

                    using (ICommand cmd = context.engine.CreateCommand())
                    using (var mU_ptr = context.engine.PinObject(mU, context.target, ReadWriteModes.ReadWrite))
                    using (var mVT_ptr = context.engine.PinObject(mVT, context.target, ReadWriteModes.ReadWrite))
                    using (var mS_ptr = context.engine.PinObject(mS, context.target, ReadWriteModes.Write))
                    using (var mA_ptr = context.engine.PinObject(mA, context.target, ReadWriteModes.Read))
                    using (var workSpaceMtx_ptr = context.engine.PinObject(workSpaceMtx, context.target, ReadWriteModes.ReadWrite))
                    using (var RworkSpaceMtx_ptr = context.engine.PinObject(RworkSpaceMtx, context.target, ReadWriteModes.ReadWrite))
                    using (var retVal_ptr = context.engine.PinObject(retVal_.Value, context.target, ReadWriteModes.Write))
                    {
                        cmd.Add(mU_ptr);
                        cmd.Add(mVT_ptr);
                        cmd.Add(mS_ptr);
                        cmd.Add(mA_ptr);
                        cmd.Add(workSpaceMtx_ptr);
                        cmd.Add(RworkSpaceMtx_ptr);
                        cmd.Add(retVal_ptr);

                        context.Select();
                        context.solveDense.SetStream(GetStream(cmd));

                        if (context.isSinglePrecision)
                        {
                            cmd.BeginLibCall("cuSolver", "Cgesvd");
                            // The complex call keeps the same swapped U/VT arrangement, with
                            // complex pointers for A, U, VT and the workspace and real pointers
                            // for S and the auxiliary workspace.
                            context.solveDense.Gesvd(
                                'A', 'A', mA.dim2, mA.dim1, GetCUDAPointer<cuComplex>(mA_ptr, -1), mA.dim2, GetCUDAPointer<float>(mS_ptr, -1), GetCUDAPointer<cuComplex>(mVT_ptr, -1), mVT.dim2, GetCUDAPointer<cuComplex>(mU_ptr, -1), mU.dim2,
                                GetCUDAPointer<cuComplex>(workSpaceMtx_ptr, -1), workspaceSize, GetCUDAPointer<float>(RworkSpaceMtx_ptr, -1), GetCUDAPointer<int>(retVal_ptr, -1));
                            cmd.EndLibCall();
                        }
                        else
                        {
                            cmd.BeginLibCall("cuSolver", "Zgesvd");
                            context.solveDense.Gesvd(
                                'A', 'A', mA.dim2, mA.dim1, GetCUDAPointer<cuDoubleComplex>(mA_ptr, -1), mA.dim2, GetCUDAPointer<double>(mS_ptr, -1), GetCUDAPointer<cuDoubleComplex>(mVT_ptr, -1), mVT.dim2, GetCUDAPointer<cuDoubleComplex>(mU_ptr, -1), mU.dim2,
                                GetCUDAPointer<cuDoubleComplex>(workSpaceMtx_ptr, -1), workspaceSize, GetCUDAPointer<double>(RworkSpaceMtx_ptr, -1), GetCUDAPointer<int>(retVal_ptr, -1));
                            cmd.EndLibCall();
                        }

                        // As in the real branch, the info value is read back to the host and
                        // returned.
                        retVal_.Value.BeginRead();
                        return (QValue)retVal_.Value[0];
                    }
                });

                // The dependency list and modes are the same as in the real branch.
                if (context.globalSchedulingQueue != null)
                    retVal = context.globalSchedulingQueue.LaunchImmediately(
                        context.engine, new QValue[] { U, VT, S, A, workSpaceMtx, RworkSpaceMtx },
                        new ReadWriteModes[] { ReadWriteModes.ReadWrite, ReadWriteModes.ReadWrite, ReadWriteModes.Write, ReadWriteModes.Read, ReadWriteModes.ReadWrite, ReadWriteModes.Read },
                        fnc);
                else
                    retVal = fnc();
                }
            }

            // retVal is the info value from gesvd: 0 on success, and a positive count of
            // superdiagonals that did not converge otherwise.
            return retVal;
        }

        #endregion

    }
}
