/*
 * Runs three script-callable dense linear algebra routines on the GPU through cuSolver: a solve
 * that reuses an LU factorization and its pivot vector, a QR factorization done in place, and the
 * expansion of the stored Householder reflectors into an explicit Q. Each public method checks its
 * arguments, splits into a real or a complex branch, checks dimensions, and allocates a
 * one-element int matrix on the GPU to receive cuSolver's devInfo status. The work itself sits in
 * a closure that pins each operand, binds the solver to the command's stream, issues the library
 * call between BeginLibCall and EndLibCall, and then reads the status back. The closure runs
 * inline when the context has no global scheduling queue; otherwise it is handed to that queue
 * with an argument list and access modes that mirror the pins. blas_qr writes the packed factors
 * and Tau that blas_q later reads, so the two are used in that order on the same QR and Tau.
 */
using Quasar.Computations;
using Quasar.Computations.Math;
using GASS.CUDA;
using GASS.CUDA.BLAS;
using GASS.CUDA.Types;
using System;
using System.ComponentModel;

namespace Quasar.Computations.Runtime
{
    using ucfloat = GASS.CUDA.Types.cuFloatComplex;
    using ucdouble = GASS.CUDA.Types.cuDoubleComplex;

    public static partial class BLAS
    {
        /// <summary>
        /// Works on the output of blas_lu: the factored A and the pivots in P are only read, and B
        /// is overwritten in place with the solutions, so a caller who still needs the right-hand
        /// sides must copy B first, as the example does with X = copy(Y).
        /// </summary>
        [Category("Linear algebra/BLAS")]
        [Description(@"Function: blas_lusolve

Solves a linear system of multiple right-hand sides using the cuSolver library:
: op(A)*X = B
where
: op(A) = At ? transpose(A) : A

Usage:
: function [result] = blas_lusolve(A, P, B, At)

Parameters:
A - an N x N input matrix that was LU factored using <blas_lu>
P - an input permutation vector of length N that was calculated using <blas_lu>
B - input/output (input: an N x K matrix with the right handed sides of the equations,
output: the matrix X, with the solution for each right handed side)
At - boolean indicating whether to transpose A

Returns:
result - result==0 if the operation is successful.

Remarks:
* the function supports both real-valued and complex-valued arguments,
however real-valued and complex-valued arguments should not be mixed within
one function call.

Example:
:A = randn(4,4) * 10
:B = copy(A)
:n = 4
:P = vec[int](n)
:print ""result="",blas_lu(B, P)
:% solve the linear system A * X = Y
:Y = [0, 1, 2, 3]
:X = copy(Y)
:print ""result="",blas_lusolve(B, P, X, false)
:print X
:print transpose(A * transpose(X))

See also:
<blas_lu>, <blas_chol>, <blas_cholsolve>, <blas_lusolvebatched>
")]
        [Function(flags = BuiltInFunctionFlags.HasSideEffects)]
        public static QValue blas_lusolve(QValue A, QValue P, QValue B, QValue At)
        {
            // EnterFunction supplies the BLAS context used by the argument checks below; the
            // closure fetches the context again when it runs.
            EnterFunction("blas_lusolve", out BLASContext ctx);

            // type check the arguments
            CheckMatrixArg(ctx, A, 0);
            // P must be an integer vector; its length is compared with A only after the
            // real/complex split.
            CheckIntVectorArg(ctx, P, 1);
            CheckMatrixArg(ctx, B, 2);
            CheckBoolVal(ctx, At, 3, out bool bAt);
            // The returned flag picks the branch, and inside each branch A and B are cast to the
            // same matrix kind, Matrix or ComplexMatrix.
            bool isComplex = CheckComplexMatrixArg(ctx, A, B);

            Operation tranA = bAt ? Operation.NonTranspose : Operation.Transpose;

            // Readies the dense solver before any work is prepared; the closure repeats this step
            // because it can run through the scheduling queue rather than inline.
            ctx.CheckInitSolve();

            if (!isComplex)
            {
                // P is cast to a real Matrix in both branches, because the pivot indices are ints
                // whether or not A and B are complex.
                Matrix mA = (Matrix)A;
                Matrix mP = (Matrix)P;
                Matrix mB = (Matrix)B;

                // type and dimension check
                CheckDimensions(ctx, mP.numel == System.Math.Min(mA.dim1, mA.dim2));
                // B's second dimension must equal N, and its first dimension is passed as nrhs
                // below; for a 4 x 4 A, a 3 x 4 B holds three right-hand sides of length 4.
                CheckDimensions(ctx, mA.dim1 == mB.dim2);
                // A must be square, so with the first check P's length must equal N; for a 4 x 4
                // A, P must hold min(4, 4) = 4 pivots.
                CheckDimensions(ctx, mA.dim1 == mA.dim2);

                // A 1 x 1 int matrix forced onto the GPU receives cuSolver's devInfo; the using
                // block disposes of its wrapper when the method returns.
                using (var retVal = new AutoReleasable<Matrix>(
                    ctx.engine.MatrixFactory.Alloc(AllocationFlags.ForceGPUTarget, typeof(int), 1, 1)))
                {
                    // Captures the cast matrices, tranA and retVal; all GPU work happens inside,
                    // so it can either run at once or be given to the scheduling queue.
                    var retFun = new Func<QValue>(delegate()
                    {
                        // Re-enters the function and reassigns the captured ctx, so the closure
                        // works with the context that is current when it actually runs.
                        EnterFunction("blas_lusolve", out ctx);

                        // initialize
                        ctx.CheckInitSolve();

                        // create the call sequence
                        using (var seq = ctx.engine.CreateCommand())
                        {
                            // Each operand is pinned on ctx.target with its access mode: A and P
                            // are only read, B is read and overwritten with X, and the status
                            // matrix is only written.
                            using (var pinA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
                            using (var pinB = ctx.engine.PinObject(mB, ctx.target, ReadWriteModes.ReadWrite))
                            using (var pinP = ctx.engine.PinObject(mP, ctx.target, ReadWriteModes.Read))
                            using (var pinInfo = ctx.engine.PinObject(retVal.Value, ctx.target, ReadWriteModes.Write))
                            {
                                // The pins are added to the command before its stream is
                                // requested, which ties their buffers to this call sequence.
                                seq.Add(pinA);
                                seq.Add(pinB);
                                seq.Add(pinP);
                                seq.Add(pinInfo);

                                // Selects the context, then points the dense solver at the
                                // command's stream so that getrs is queued with the command's
                                // other work on that stream.
                                ctx.Select();
                                ctx.solveDense.SetStream(GetStream(seq));

                                // The pointer element type given to GetCUDAPointer follows this
                                // precision flag, float here and double in the other branch, with
                                // int for the pivots and the status in both.
                                if (ctx.isSinglePrecision)
                                {
                                    // BeginLibCall and EndLibCall bracket the cuSolver call inside
                                    // the command and name the library and routine used.
                                    seq.BeginLibCall("cuSolver", "Sgetrs");
                                    // n = A.dim1 with lda = A.dim2, and nrhs = B.dim1 with ldb =
                                    // B.dim2, so each run of B.dim2 consecutive elements of B is
                                    // one right-hand side; for a 4 x 4 A and a 3 x 4 B that gives
                                    // n = 4, lda = 4, nrhs = 3, ldb = 4.
                                    ctx.solveDense.Getrs(tranA, mA.dim1, mB.dim1,                                                         // getrs(trans, n, nrhs,
                                        GetCUDAPointer<float>(pinA, -1),                                                                  // A, lda
                                        mA.dim2, GetCUDAPointer<int>(pinP, -1), GetCUDAPointer<float>(pinB, -1),                           // ipiv, B, ldb,
                                        mB.dim2, GetCUDAPointer<int>(pinInfo, -1));                                                           // devInfo); 
                                    seq.EndLibCall();
                                }
                                else
                                {
                                    // Double-precision path with the same argument layout as the
                                    // single-precision call above.
                                    seq.BeginLibCall("cuSolver", "Dgetrs");
                                    ctx.solveDense.Getrs(tranA, mA.dim1, mB.dim1,                                                         // getrs(trans, n, nrhs,
                                        GetCUDAPointer<double>(pinA, -1),                                                                 // A, lda
                                        mA.dim2, GetCUDAPointer<int>(pinP, -1), GetCUDAPointer<double>(pinB, -1),                          // ipiv, B, ldb,
                                        mB.dim2, GetCUDAPointer<int>(pinInfo, -1));                                                           // devInfo); 
                                    seq.EndLibCall();
                                }
                            }
                        }

                        // BeginRead is called before indexing so the status written on the GPU can
                        // be read here; as cuSolver's devInfo, 0 means success and a negative
                        // value -i marks a bad i-th parameter.
                        retVal.Value.BeginRead();
                        return retVal.Value[0];
                    });

                    // Without a global scheduling queue the closure runs inline; otherwise the
                    // queue receives A, B and P with access modes that match the pins, so it can
                    // order this call against other work on the same values.
                    if (ctx.globalSchedulingQueue == null)
                        return retFun.Invoke();
                    else
                        return ctx.globalSchedulingQueue.LaunchImmediately(ctx.engine, new QValue[] { A, B, P },
                            new ReadWriteModes[] { ReadWriteModes.Read, ReadWriteModes.ReadWrite, ReadWriteModes.Read },
                            retFun);
                }
            }
            else
            {
                // Same flow as the real branch, with A and B as complex matrices; P stays a real
                // int Matrix.
                ComplexMatrix mA = (ComplexMatrix)A;
                Matrix mP = (Matrix)P;
                ComplexMatrix mB = (ComplexMatrix)B;

                // type and dimension check
                CheckDimensions(ctx, mP.numel == System.Math.Min(mA.dim1, mA.dim2));
                // The same shape rules as the real branch: B.dim2 must equal N, and B.dim1 is the
                // number of right-hand sides.
                CheckDimensions(ctx, mA.dim1 == mB.dim2);
                CheckDimensions(ctx, mA.dim1 == mA.dim2);

                using (var retVal = new AutoReleasable<Matrix>(
                    ctx.engine.MatrixFactory.Alloc(AllocationFlags.ForceGPUTarget, typeof(int), 1, 1)))
                {
                    var retFun = new Func<QValue>(delegate()
                    {
                        EnterFunction("blas_lusolve", out ctx);

                        // initialize
                        ctx.CheckInitSolve();

                        // create the call sequence
                        using (var seq = ctx.engine.CreateCommand())
                        {
                            // Pins match the real branch: A and P read, B read and written, status
                            // written.
                            using (var pinA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
                            using (var pinB = ctx.engine.PinObject(mB, ctx.target, ReadWriteModes.ReadWrite))
                            using (var pinP = ctx.engine.PinObject(mP, ctx.target, ReadWriteModes.Read))
                            using (var pinInfo = ctx.engine.PinObject(retVal.Value, ctx.target, ReadWriteModes.Write))
                            {
                                seq.Add(pinA);
                                seq.Add(pinB);
                                seq.Add(pinP);
                                seq.Add(pinInfo);

                                ctx.Select();
                                ctx.solveDense.SetStream(GetStream(seq));

                                if (ctx.isSinglePrecision)
                                {
                                    // The complex entry points take cuFloatComplex or
                                    // cuDoubleComplex pointers, aliased here as ucfloat and
                                    // ucdouble; n, nrhs, lda and ldb are chosen as in the real
                                    // branch.
                                    seq.BeginLibCall("cuSolver", "Cgetrs");
                                    ctx.solveDense.Getrs(tranA, mA.dim1, mB.dim1,                                                         // getrs(trans, n, nrhs,
                                        GetCUDAPointer<ucfloat>(pinA, -1),                                                                // A, lda
                                        mA.dim2, GetCUDAPointer<int>(pinP, -1), GetCUDAPointer<ucfloat>(pinB, -1),                         // ipiv, B, ldb,
                                        mB.dim2, GetCUDAPointer<int>(pinInfo, -1));                                                           // devInfo); 
                                    seq.EndLibCall();
                                }
                                else
                                {
                                    seq.BeginLibCall("cuSolver", "Zgetrs");
                                    ctx.solveDense.Getrs(tranA, mA.dim1, mB.dim1,                                                         // getrs(trans, n, nrhs,
                                        GetCUDAPointer<ucdouble>(pinA, -1),                                                               // A, lda
                                        mA.dim2, GetCUDAPointer<int>(pinP, -1), GetCUDAPointer<ucdouble>(pinB, -1),                        // ipiv, B, ldb,
                                        mB.dim2, GetCUDAPointer<int>(pinInfo, -1));                                                           // devInfo); 
                                    seq.EndLibCall();
                                }
                            }
                        }

                        // Returns devInfo read from the GPU, with 0 meaning success.
                        retVal.Value.BeginRead();
                        return retVal.Value[0];
                    });

                    // The queue receives the same argument list and modes as in the real branch.
                    if (ctx.globalSchedulingQueue == null)
                        return retFun.Invoke();
                    else
                        return ctx.globalSchedulingQueue.LaunchImmediately(ctx.engine, new QValue[] { A, B, P },
                            new ReadWriteModes[] { ReadWriteModes.Read, ReadWriteModes.ReadWrite, ReadWriteModes.Read },
                            retFun);
                }
            }

        }

        /// <summary>
        /// Works in place on QR: the closure pins QR for read and write and Tau for write only, and
        /// the status read back is cuSolver's devInfo for geqrf.
        /// </summary>
        [Category("Linear algebra/BLAS")]
        [Description(@"Function: blas_qr

Calculates the QR factorization of an m x n matrix A using the cuSolver library:
:A = Q * R

Usage:
: function result = blas_qr(A, QR, Tau)

Parameters:
A - the input matrix A of dimensions m x n
QR - the output matrix QR of dimensions m x n, containing the Q and R matrices
Tau - an output vector of dimensions min(m,n), containing Householder
scaling factors.

Returns:
result - result==0 if the operation is successful.

Remarks:
* QR is stored in a special way. To extract R, calculate
upper_triangle(transpose(QR)). To extract Q, use the function
<blas_q>.
* the function supports both real-valued and complex-valued arguments,
however real-valued and complex-valued arguments should not be mixed within
one function call.

See also:
<blas_q>
")]
        [Function(flags = BuiltInFunctionFlags.HasSideEffects)]
        public static QValue blas_qr(QValue A, QValue QR, QValue Tau)
        {
            EnterFunction("blas_qr", out BLASContext ctx);

            // type check the arguments
            CheckMatrixArg(ctx, A, 0);
            // QR must be a matrix, since it is both the destination here and the data the
            // factorization runs on.
            CheckMatrixArg(ctx, QR, 1);
            // Tau only has to be a vector here; its length is checked against QR after the
            // real/complex split.
            CheckVectorArg(ctx, Tau, 2);
            // All three arguments must agree on real versus complex, because Tau is cast to the
            // same matrix kind as QR.
            bool isComplex = CheckComplexMatrixArg(ctx, A, QR, Tau);

            // Runs before the dimension checks with A as source and QR as destination; the closure
            // pins QR but never A, so geqrf sees only what QR holds after this call.
            blas_transpose_helper(ctx, A, QR, false);

            // Readies the dense solver before the closure is built; the closure repeats this when
            // it runs.
            ctx.CheckInitSolve();

            // allocate the memory for the result on the GPU
            if (!isComplex)
            {
                Matrix mA = (Matrix)A;
                Matrix mQR = (Matrix)QR;
                Matrix mTau = (Matrix)Tau;

                // type and dimension check
                CheckDimensions(ctx, mTau.numel == System.Math.Min(mQR.dim1, mQR.dim2));
                // QR must have A's dimensions swapped, and Tau's length must be the smaller
                // dimension of QR; for a 4 x 5 A, QR must be 5 x 4 and Tau must hold min(5, 4) = 4
                // elements.
                CheckDimensions(ctx, mQR.dim1 == mA.dim2 && mQR.dim2 == mA.dim1);

                // A 1 x 1 int matrix on the GPU receives geqrf's devInfo.
                using (var retVal = new AutoReleasable<Matrix>(
                    ctx.engine.MatrixFactory.Alloc(AllocationFlags.ForceGPUTarget, typeof(int), 1, 1)))
                {
                    var retFun = new Func<QValue>(delegate()
                    {
                        // Reassigns the captured ctx so the closure uses the context that is
                        // current when it runs.
                        EnterFunction("blas_qr", out ctx);

                        // initialize
                        ctx.CheckInitSolve();

                        // create the call sequence
                        using (var seq = ctx.engine.CreateCommand())
                        {
                            // Only QR, Tau and the status are pinned; QR is both the input and the
                            // output of geqrf.
                            using (var pinQR = ctx.engine.PinObject(mQR, ctx.target, ReadWriteModes.ReadWrite))
                            using (var pinTau = ctx.engine.PinObject(mTau, ctx.target, ReadWriteModes.Write))
                            using (var pinInfo = ctx.engine.PinObject(retVal.Value, ctx.target, ReadWriteModes.Write))
                            {
                                seq.Add(pinQR);
                                seq.Add(pinTau);
                                seq.Add(pinInfo);

                                // The buffer size query gets m = QR.dim2, n = QR.dim1 and lda =
                                // QR.dim2; for a 5 x 4 QR that is m = 4, n = 5, lda = 4, and
                                // min(m, n) = 4 matches Tau's length.
                                int workspaceSize;
                                if (ctx.isSinglePrecision)
                                    workspaceSize = ctx.solveDense.GeqrfBufferSize(mQR.dim2, mQR.dim1, GetCUDAPointer<float>(pinQR, -1), mQR.dim2);
                                else
                                    workspaceSize = ctx.solveDense.GeqrfBufferSize(mQR.dim2, mQR.dim1, GetCUDAPointer<double>(pinQR, -1), mQR.dim2);

                                // The workspace is a 1 x workspaceSize GPU matrix of the engine's
                                // native scalar type, sized in elements as the query returns.
                                var workspace = ctx.engine.MatrixFactory.Alloc(AllocationFlags.ForceGPUTarget, ctx.engine.TypeEnvironment.NativeScalarType, 1, workspaceSize);
                                // try/finally releases the workspace whether or not pinning or the
                                // library call throws.
                                try
                                {
                                    using (var pinWorkspace = ctx.engine.PinObject(workspace, ctx.target, ReadWriteModes.ReadWrite))
                                    {
                                        // The workspace joins the command only after the size
                                        // query, since its size is known only then.
                                        seq.Add(pinWorkspace);

                                        // Binds the solver to the command's stream before geqrf is
                                        // issued.
                                        ctx.Select();
                                        ctx.solveDense.SetStream(GetStream(seq));

                                        if (ctx.isSinglePrecision)
                                        {
                                            seq.BeginLibCall("cuSolver", "Sgeqrf");
                                            // Factors the same m x n view used in the size query,
                                            // writing R and the reflectors into QR, the scaling
                                            // factors into Tau and the status into the info
                                            // element.
                                            ctx.solveDense.Geqrf(mQR.dim2, mQR.dim1, GetCUDAPointer<float>(pinQR, -1), mQR.dim2,
                                                            GetCUDAPointer<float>(pinTau, -1), GetCUDAPointer<float>(pinWorkspace, -1), workspaceSize,
                                                            GetCUDAPointer<int>(pinInfo, -1));
                                            seq.EndLibCall();
                                        }
                                        else
                                        {
                                            seq.BeginLibCall("cuSolver", "Dgeqrf");
                                            ctx.solveDense.Geqrf(mQR.dim2, mQR.dim1, GetCUDAPointer<double>(pinQR, -1), mQR.dim2,
                                                            GetCUDAPointer<double>(pinTau, -1), GetCUDAPointer<double>(pinWorkspace, -1), workspaceSize,
                                                            GetCUDAPointer<int>(pinInfo, -1));
                                            seq.EndLibCall();
                                        }
                                    }
                                }
                                finally
                                {
                                    // Releases the workspace only after its pin has been disposed
                                    // by the using block above.
                                    workspace.Release();
                                }
                            }
                        }

                        // Returns geqrf's devInfo read from the GPU, with 0 meaning success.
                        retVal.Value.BeginRead();
                        return retVal.Value[0];
                    });

                    // The queue is given QR and Tau, not A, with modes that match the pins: QR
                    // read and written, Tau written.
                    if (ctx.globalSchedulingQueue == null)
                        return retFun.Invoke();
                    else
                        return ctx.globalSchedulingQueue.LaunchImmediately(ctx.engine, new QValue[] { QR, Tau },
                            new ReadWriteModes[] { ReadWriteModes.ReadWrite, ReadWriteModes.Write },
                            retFun);
                }
            }
            else
            {
                // Complex branch with the same checks and call layout as the real one; Tau is a
                // complex vector here.
                ComplexMatrix mA = (ComplexMatrix)A;
                ComplexMatrix mQR = (ComplexMatrix)QR;
                ComplexMatrix mTau = (ComplexMatrix)Tau;

                // type and dimension check
                CheckDimensions(ctx, mTau.numel == System.Math.Min(mQR.dim1, mQR.dim2));
                // The same shape rules as the real branch: a 4 x 5 A requires a 5 x 4 QR and 4
                // elements in Tau.
                CheckDimensions(ctx, mQR.dim1 == mA.dim2 && mQR.dim2 == mA.dim1);

                using (var retVal = new AutoReleasable<Matrix>(
                    ctx.engine.MatrixFactory.Alloc(AllocationFlags.ForceGPUTarget, typeof(int), 1, 1)))
                {
                    var retFun = new Func<QValue>(delegate()
                    {
                        EnterFunction("blas_qr", out ctx);

                        // initialize
                        ctx.CheckInitSolve();

                        // create the call sequence
                        using (var seq = ctx.engine.CreateCommand())
                        {
                            // Pins match the real branch: QR read and written, Tau and status
                            // written.
                            using (var pinQR = ctx.engine.PinObject(mQR, ctx.target, ReadWriteModes.ReadWrite))
                            using (var pinTau = ctx.engine.PinObject(mTau, ctx.target, ReadWriteModes.Write))
                            using (var pinInfo = ctx.engine.PinObject(retVal.Value, ctx.target, ReadWriteModes.Write))
                            {
                                seq.Add(pinQR);
                                seq.Add(pinTau);
                                seq.Add(pinInfo);

                                int workspaceSize;
                                if (ctx.isSinglePrecision)
                                    workspaceSize = ctx.solveDense.GeqrfBufferSize(
                                        mQR.dim2, mQR.dim1, GetCUDAPointer<ucfloat>(pinQR, -1), mQR.dim2);
                                else
                                    workspaceSize = ctx.solveDense.GeqrfBufferSize(
                                        mQR.dim2, mQR.dim1, GetCUDAPointer<ucdouble>(pinQR, -1), mQR.dim2);

                                // The complex workspace is allocated with the engine's native
                                // complex type instead of the scalar type used by the real branch.
                                var workspace = ctx.engine.MatrixFactory.Alloc(AllocationFlags.ForceGPUTarget, ctx.engine.TypeEnvironment.NativeComplexType, 1, workspaceSize);
                                try
                                {
                                    using (var pinWorkspace = ctx.engine.PinObject(workspace, ctx.target, ReadWriteModes.ReadWrite))
                                    {
                                        seq.Add(pinWorkspace);

                                        ctx.Select();
                                        ctx.solveDense.SetStream(GetStream(seq));

                                        if (ctx.isSinglePrecision)
                                        {
                                            seq.BeginLibCall("cuSolver", "Cgeqrf");
                                            // Single-precision complex factorization with the same
                                            // m, n and lda as the size query.
                                            ctx.solveDense.Geqrf(mQR.dim2, mQR.dim1, GetCUDAPointer<ucfloat>(pinQR, -1), mQR.dim2,
                                                            GetCUDAPointer<ucfloat>(pinTau, -1), GetCUDAPointer<ucfloat>(pinWorkspace, -1),
                                                            workspaceSize, GetCUDAPointer<int>(pinInfo, -1));
                                            seq.EndLibCall();
                                        }
                                        else
                                        {
                                            seq.BeginLibCall("cuSolver", "Zgeqrf");
                                            // Double-precision complex factorization with the same
                                            // m, n and lda as the size query.
                                            ctx.solveDense.Geqrf(mQR.dim2, mQR.dim1, GetCUDAPointer<ucdouble>(pinQR, -1), mQR.dim2,
                                                            GetCUDAPointer<ucdouble>(pinTau, -1), GetCUDAPointer<ucdouble>(pinWorkspace, -1),
                                                            workspaceSize, GetCUDAPointer<int>(pinInfo, -1));
                                            seq.EndLibCall();
                                        }
                                    }
                                }
                                finally
                                {
                                    // Releases the complex workspace after its pin is gone, even
                                    // if the call threw.
                                    workspace.Release();
                                }
                            }
                        }

                        retVal.Value.BeginRead();
                        return retVal.Value[0];
                    });

                    // The queue receives QR and Tau with the same modes as the real branch.
                    if (ctx.globalSchedulingQueue == null)
                        return retFun.Invoke();
                    else
                        return ctx.globalSchedulingQueue.LaunchImmediately(ctx.engine, new QValue[] { QR, Tau },
                            new ReadWriteModes[] { ReadWriteModes.ReadWrite, ReadWriteModes.Write },
                            retFun);
                }
            }

        }

        /// <summary>
        /// Applies the reflectors that blas_qr stored to whatever Q already holds, so Q must start
        /// as the identity to come out as the Q factor, as the example does with eye(4).
        /// </summary>
        [Category("Linear algebra/BLAS")]
        [Description(@"Function: blas_q

Calculates the Q factor of a QR matrix obtained using the function <blas_qr>.

Usage:
: function [y : int] = blas_q(QR, Q, Tau)

Parameters:
QR - the QR matrix obtained using the function <blas_qr>
Q - the output Q factor of dimensions m x m
Tau - an input vector of dimensions min(m,n), containing Householder
scaling factors calculated using the function <blas_qr>.

Returns:
result - result==0 if the operation is successful.

Remarks:
* the function supports both real-valued and complex-valued arguments,
however real-valued and complex-valued arguments should not be mixed within
one function call.

Example:
:A = randn(4,5)
:QR = zeros(size(A,1),size(A,0))
:tau = zeros(4)
:blas_qr(A,QR,tau)
:R = upper_triangle(transpose(QR))
:Q = eye(4)
:blas_q(QR,Q,tau)
:print ""QR="", round(Q*R)

See also:
<blas_qr>
")]
        [Function(flags = BuiltInFunctionFlags.HasSideEffects)]
        public static QValue blas_q(QValue QR, QValue Q, QValue Tau)
        {
            EnterFunction("blas_q", out BLASContext ctx);

            // type check the arguments
            CheckMatrixArg(ctx, QR, 0);
            CheckMatrixArg(ctx, Q, 1);
            CheckVectorArg(ctx, Tau, 2);
            // QR, Q and Tau must agree on real versus complex, since all three are cast to the
            // same matrix kind below.
            bool isComplex = CheckComplexMatrixArg(ctx, QR, Q, Tau);

            ctx.CheckInitSolve();
            if (!isComplex)
            {
                Matrix mQR = (Matrix)QR;
                Matrix mQ = (Matrix)Q;
                Matrix mTau = (Matrix)Tau;

                // type and dimension check
                CheckDimensions(ctx, mTau.numel == System.Math.Min(mQR.dim1, mQR.dim2));
                // Q must be square with side QR.dim2, and Tau's length must again be the smaller
                // dimension of QR; for a 5 x 4 QR from a 4 x 5 A, Q is 4 x 4 and Tau has 4
                // elements.
                CheckDimensions(ctx, mQ.dim1 == mQ.dim2 && mQ.dim2 == mQR.dim2);

                using (var retVal = new AutoReleasable<Matrix>(
                    ctx.engine.MatrixFactory.Alloc(AllocationFlags.ForceGPUTarget, typeof(int), 1, 1)))
                {
                    var retFun = new Func<QValue>(delegate()
                    {
                        EnterFunction("blas_q", out ctx);

                        // initialize
                        ctx.CheckInitSolve();

                        // create the call sequence
                        using (var seq = ctx.engine.CreateCommand())
                        {
                            // QR and Tau are only read here, and Q is read and overwritten,
                            // because ormqr multiplies into Q in place.
                            using (var pinQR = ctx.engine.PinObject(mQR, ctx.target, ReadWriteModes.Read))
                            using (var pinQ = ctx.engine.PinObject(mQ, ctx.target, ReadWriteModes.ReadWrite))
                            using (var pinTau = ctx.engine.PinObject(mTau, ctx.target, ReadWriteModes.Read))
                            using (var pinInfo = ctx.engine.PinObject(retVal.Value, ctx.target, ReadWriteModes.Write))
                            {
                                seq.Add(pinQR);
                                seq.Add(pinQ);
                                seq.Add(pinTau);
                                seq.Add(pinInfo);

                                // The workspace size comes from the geqrf query on QR, with the
                                // same m, n and lda as blas_qr, and that size is passed as lwork
                                // to ormqr below.
                                int workspaceSize;
                                if (ctx.isSinglePrecision)
                                    workspaceSize = ctx.solveDense.GeqrfBufferSize(mQR.dim2, mQR.dim1, GetCUDAPointer<float>(pinQR, -1), mQR.dim2);
                                else
                                    workspaceSize = ctx.solveDense.GeqrfBufferSize(mQR.dim2, mQR.dim1, GetCUDAPointer<double>(pinQR, -1), mQR.dim2);


                                // The real workspace uses the engine's native scalar type, one
                                // element per unit of workspaceSize.
                                var workspace = ctx.engine.MatrixFactory.Alloc(AllocationFlags.ForceGPUTarget, ctx.engine.TypeEnvironment.NativeScalarType, 1, workspaceSize);
                                try
                                {
                                    using (var pinWorkspace = ctx.engine.PinObject(workspace, ctx.target, ReadWriteModes.ReadWrite))
                                    {
                                        seq.Add(pinWorkspace);

                                        // Binds the solver to the command's stream before ormqr is
                                        // issued.
                                        ctx.Select();
                                        ctx.solveDense.SetStream(GetStream(seq));

                                        // With a 5 x 4 QR and a 4 x 4 Q the call gets m = 4, n =
                                        // 4, k = 4, lda = 4 and ldc = 4, so all four reflectors
                                        // are applied to the whole of Q.
                                        if (ctx.isSinglePrecision)
                                        {
                                            seq.BeginLibCall("cuSolver", "Sormqr");
                                            // The reflectors are applied from the left with op =
                                            // Transpose. m = QR.dim2 is the row count of C, n =
                                            // Q.dim2, and k = the length of Tau. LongToInt
                                            // narrows numel to the int that cuSolver expects.
                                            ctx.solveDense.Ormqr(SideMode.Left, Operation.Transpose, mQR.dim2, mQ.dim2, Math2.LongToInt(mTau.numel),
                                                GetCUDAPointer<float>(pinQR, -1), mQR.dim2, GetCUDAPointer<float>(pinTau, -1),             // A, lda, tau
                                                GetCUDAPointer<float>(pinQ, -1), mQ.dim2,                                                 // C, ldc
                                                GetCUDAPointer<float>(pinWorkspace, -1), workspaceSize,                                   // work, lwork
                                                GetCUDAPointer<int>(pinInfo, -1));                                                        // dev info
                                            seq.EndLibCall();
                                        }
                                        else
                                        {
                                            // Double-precision path with the same sides, operation
                                            // and dimensions as the single-precision call.
                                            seq.BeginLibCall("cuSolver", "Dormqr");
                                            ctx.solveDense.Ormqr(SideMode.Left, Operation.Transpose, mQR.dim2, mQ.dim2, Math2.LongToInt(mTau.numel),
                                                GetCUDAPointer<double>(pinQR, -1), mQR.dim2, GetCUDAPointer<double>(pinTau, -1),           // A, lda, tau
                                                GetCUDAPointer<double>(pinQ, -1), mQ.dim2,                                                // C, ldc
                                                GetCUDAPointer<double>(pinWorkspace, -1), workspaceSize,                                  // work, lwork
                                                GetCUDAPointer<int>(pinInfo, -1));                                                        // dev info
                                            seq.EndLibCall();
                                        }
                                    }
                                }
                                finally
                                {
                                    // Releases the workspace on every path once its pin is
                                    // disposed.
                                    workspace.Release();
                                }
                            }
                        }

                        // Returns the devInfo written by ormqr, with 0 meaning success.
                        retVal.Value.BeginRead();
                        return retVal.Value[0];
                    });

                    // The queue is given QR, Q and Tau with modes matching the pins: QR and Tau
                    // read, Q read and written.
                    if (ctx.globalSchedulingQueue == null)
                        return retFun.Invoke();
                    else
                        return ctx.globalSchedulingQueue.LaunchImmediately(ctx.engine, new QValue[] { QR, Q, Tau },
                            new ReadWriteModes[] { ReadWriteModes.Read, ReadWriteModes.ReadWrite, ReadWriteModes.Read },
                            retFun);
                }
            }
            else
            {
                // Complex branch; the checks and the workspace query follow the real branch, with
                // complex pointer types.
                ComplexMatrix mQR = (ComplexMatrix)QR;
                ComplexMatrix mQ = (ComplexMatrix)Q;
                ComplexMatrix mTau = (ComplexMatrix)Tau;

                // type and dimension check
                CheckDimensions(ctx, mTau.numel == System.Math.Min(mQR.dim1, mQR.dim2));
                // The same shape rules as the real branch: Q is square with side QR.dim2.
                CheckDimensions(ctx, mQ.dim1 == mQ.dim2 && mQ.dim2 == mQR.dim2);

                using (var retVal = new AutoReleasable<Matrix>(
                    ctx.engine.MatrixFactory.Alloc(AllocationFlags.ForceGPUTarget, typeof(int), 1, 1)))
                {
                    var retFun = new Func<QValue>(delegate()
                    {
                        EnterFunction("blas_q", out ctx);

                        // initialize
                        ctx.CheckInitSolve();

                        // create the call sequence
                        using (var seq = ctx.engine.CreateCommand())
                        {
                            // Pins match the real branch: QR and Tau read, Q read and written,
                            // status written.
                            using (var pinQR = ctx.engine.PinObject(mQR, ctx.target, ReadWriteModes.Read))
                            using (var pinQ = ctx.engine.PinObject(mQ, ctx.target, ReadWriteModes.ReadWrite))
                            using (var pinTau = ctx.engine.PinObject(mTau, ctx.target, ReadWriteModes.Read))
                            using (var pinInfo = ctx.engine.PinObject(retVal.Value, ctx.target, ReadWriteModes.Write))
                            {
                                seq.Add(pinQR);
                                seq.Add(pinQ);
                                seq.Add(pinTau);
                                seq.Add(pinInfo);

                                int workspaceSize;
                                if (ctx.isSinglePrecision)
                                    workspaceSize = ctx.solveDense.GeqrfBufferSize(mQR.dim2, mQR.dim1, GetCUDAPointer<ucfloat>(pinQR, -1), mQR.dim2);
                                else
                                    workspaceSize = ctx.solveDense.GeqrfBufferSize(mQR.dim2, mQR.dim1, GetCUDAPointer<ucdouble>(pinQR, -1), mQR.dim2);


                                // The complex workspace is allocated with the engine's native
                                // complex type, as in blas_qr's complex branch.
                                var workspace = ctx.engine.MatrixFactory.Alloc(AllocationFlags.ForceGPUTarget, ctx.engine.TypeEnvironment.NativeComplexType, 1, workspaceSize);
                                try
                                {
                                    using (var pinWorkspace = ctx.engine.PinObject(workspace, ctx.target, ReadWriteModes.ReadWrite))
                                    {
                                        seq.Add(pinWorkspace);

                                        ctx.Select();
                                        ctx.solveDense.SetStream(GetStream(seq));

                                        if (ctx.isSinglePrecision)
                                        {
                                            seq.BeginLibCall("cuSolver", "Cunmqr");
                                            // Complex data uses unmqr with ConjugateTranspose, the
                                            // complex counterpart of the Transpose that ormqr uses
                                            // for real data; m, n, k, lda and ldc are the same as
                                            // in the real branch.
                                            ctx.solveDense.Unmqr(SideMode.Left, Operation.ConjugateTranspose, mQR.dim2, mQ.dim2,
                                                Math2.LongToInt(mTau.numel),
                                                GetCUDAPointer<ucfloat>(pinQR, -1), mQR.dim2, GetCUDAPointer<ucfloat>(pinTau, -1),            // A, lda, tau
                                                GetCUDAPointer<ucfloat>(pinQ, -1), mQ.dim2,                                                   // C, ldc
                                                GetCUDAPointer<ucfloat>(pinWorkspace, -1), workspaceSize,                                     // work, lwork
                                                GetCUDAPointer<int>(pinInfo, -1));                                                            // dev info
                                            seq.EndLibCall();
                                        }
                                        else
                                        {
                                            seq.BeginLibCall("cuSolver", "Zunmqr");
                                            // Double-precision complex path with the same
                                            // arguments as the single-precision unmqr call.
                                            ctx.solveDense.Unmqr(SideMode.Left, Operation.ConjugateTranspose, mQR.dim2, mQ.dim2,
                                                Math2.LongToInt(mTau.numel),
                                                GetCUDAPointer<ucdouble>(pinQR, -1), mQR.dim2, GetCUDAPointer<ucdouble>(pinTau, -1),          // A, lda, tau
                                                GetCUDAPointer<ucdouble>(pinQ, -1), mQ.dim2,                                                  // C, ldc
                                                GetCUDAPointer<ucdouble>(pinWorkspace, -1), workspaceSize,                                    // work, lwork
                                                GetCUDAPointer<int>(pinInfo, -1));                                                            // dev info
                                            seq.EndLibCall();
                                        }
                                    }
                                }
                                finally
                                {
                                    // Releases the complex workspace after the pin is disposed,
                                    // even if the call threw.
                                    workspace.Release();
                                }
                            }
                        }

                        // Returns unmqr's devInfo read from the GPU, with 0 meaning success.
                        retVal.Value.BeginRead();
                        return retVal.Value[0];
                    });

                    // The queue receives QR, Q and Tau with the same modes as in the real branch.
                    if (ctx.globalSchedulingQueue == null)
                        return retFun.Invoke();
                    else
                        return ctx.globalSchedulingQueue.LaunchImmediately(ctx.engine, new QValue[] { QR, Q, Tau },
                            new ReadWriteModes[] { ReadWriteModes.Read, ReadWriteModes.ReadWrite, ReadWriteModes.Read },
                            retFun);
                }
            }

        }
    }
}
