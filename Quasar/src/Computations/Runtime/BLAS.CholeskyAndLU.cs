/*
 * Exposes three GPU dense linear-algebra built-ins: an in-place Cholesky factorisation, a solve
 * that reuses that factor, and an in-place LU factorisation with row pivoting. Each one runs the
 * real or complex, single or double precision cuSolver routine. Every function takes the same
 * path: it validates arguments on the calling side and allocates a 1x1 GPU int matrix for the
 * library's status code. It then builds a delegate that pins the operands, adds them to a command,
 * binds the solver to that command's stream and makes the call; the delegate runs inline or
 * through the global scheduling queue, and the status is read back as the return value. Dimensions
 * are passed swapped, with the second dimension as leading dimension, so column-major cuSolver
 * sees each stored row as a column, that is, the transpose.
 */
using System;
using System.ComponentModel;
using GASS.CUDA.BLAS;
using GASS.CUDA.Types;
using Quasar.Computations.Math;

namespace Quasar.Computations.Runtime
{
	/// <summary>
	/// BLAS and LAPACK routines.
	/// </summary>
	public static partial class BLAS
	{
		/// <summary>
		/// Factors a square A in place and returns the int status that cuSolver writes to device
		/// memory; the real and complex branches differ only in element types, workspace element
		/// type and routine names.
		/// </summary>
		[Category("Linear algebra/BLAS")]
		[Description("Function: blas_chol\n\nCalculates the Cholesky decomposition of the Hermitian\npositive definite matrix A, using the cuSolver library:\n:A = L^H * L\n\nUsage:\n: function [result] = blas_chol(A, up)\n\nParameters:\nA - a square input/output matrix\nup - indicates whether the upper triangular part (up == true),\nor the lower triangular part (up == false) is stored\n\nReturns:\nresult - result==0 if the operation is successful, if result>0,\nresult indicates the smallest leading minor of A that is\nnot positive definite.\n\nNotes:\n- the operation is inplace. L is returned in A.\n- the function supports both real-valued and complex-valued arguments\n\nSee also:\n<blas_cholsolve>, <blas_lu>, <blas_lusolve>\n")]
		[Function(flags = BuiltInFunctionFlags.HasSideEffects)]
		public static QValue blas_chol(QValue A, QValue qvUp)
		{
			BLASContext ctx;
			// Assigned inside the delegates, so it is captured and carries the element count from
			// the buffer-size query to the Potrf call that follows it.
			int workspaceSize;
			QValue retValue = QValue.Empty;
			EnterFunction("blas_chol", out ctx);
			CheckMatrixArg(ctx, A, 0);
			bool up; CheckBoolVal(ctx, qvUp, 1, out up);

			bool complexTypes = CheckComplexMatrixArg(ctx, A);

			// The mapping is inverted because cuSolver works on the transpose of the stored
			// matrix: the stored upper triangle is the lower triangle to the library, so up ==
			// true selects FillMode.Lower.
			FillMode fillMode = up ? FillMode.Lower : FillMode.Upper;

			// Called here on the calling side and again inside each delegate, so the solver handle
			// is initialised wherever the delegate runs.
			ctx.CheckInitSolve ();
			if (!complexTypes)
			{
				Matrix mA = (Matrix)A;
				// Only square matrices pass; for example 4x4 passes while 4x5 fails here, before
				// any GPU memory is allocated.
				CheckDimensions(ctx, mA.dim1 == mA.dim2);

				// GPU-side slot for cuSolver's info output; the using block releases it when it
				// ends, which is after execFunc has returned on either call path below.
				using (AutoReleasable<Matrix> retVal = new AutoReleasable<Matrix>(ctx.engine.MatrixFactory.Alloc(AllocationFlags.ForceGPUTarget, typeof(int), new int[] { 1, 1 }))) {

					// All GPU work sits in this delegate so it can run inline or be handed to the
					// scheduling queue; EnterFunction here reassigns the captured ctx.
					Func<QValue> execFunc = delegate() {
						EnterFunction("blas_chol", out ctx);
						ctx.CheckInitSolve ();

						using (ICommand command = ctx.engine.CreateCommand())
						{
							// A is pinned ReadWrite because the factor overwrites it; the status
							// slot is Write-only because its previous content is never read.
							using (IPin pA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.ReadWrite))
								using (IPin pRetVal = ctx.engine.PinObject(retVal.Value, ctx.target, ReadWriteModes.Write)) {
									command.Add (pA);
									command.Add(pRetVal);

									// get workspace size
									if (ctx.isSinglePrecision)
									{
										// The query uses the same fill mode, n (dim1) and leading
										// dimension (dim2) as the later Potrf call; for a square
										// matrix these two sizes are equal.
										workspaceSize = ctx.solveDense.PotrfBufferSize(fillMode, mA.dim1, GetCUDAPointer<float>(pA), mA.dim2);
									} else
									{
										workspaceSize = ctx.solveDense.PotrfBufferSize(fillMode, mA.dim1, GetCUDAPointer<double>(pA), mA.dim2);
									}

									// One row of workspaceSize elements, so every element the
									// query asked for has a slot.
									Matrix workspace = ctx.engine.MatrixFactory.Alloc(AllocationFlags.ForceGPUTarget, 
										ctx.engine.TypeEnvironment.NativeScalarType, new int[] { 1, workspaceSize });
									// The finally block releases the workspace even when pinning
									// or the library call throws.
									try
									{
										using (IPin pWorkspace = ctx.engine.PinObject(workspace, ctx.target, ReadWriteModes.ReadWrite))
										{
											command.Add(pWorkspace);

											// The solver is put on the command's stream so the
											// factorisation is ordered with the pinned buffers of
											// this command.
											ctx.Select();
											ctx.solveDense.SetStream(GetStream(command));

											if (ctx.isSinglePrecision)
											{
												// BeginLibCall and EndLibCall bracket the library
												// call on the command, naming the routine that runs
												// between them.
												command.BeginLibCall("cuSolver", "Spotrf");
												ctx.solveDense.Potrf(fillMode, mA.dim1, GetCUDAPointer<float>(pA), mA.dim2, GetCUDAPointer<float>(pWorkspace), workspaceSize, GetCUDAPointer<int>(pRetVal));
												command.EndLibCall();
											} else
											{
												command.BeginLibCall("cuSolver", "Dpotrf");
												ctx.solveDense.Potrf(fillMode, mA.dim1, GetCUDAPointer<double>(pA), mA.dim2, GetCUDAPointer<double>(pWorkspace), workspaceSize, GetCUDAPointer<int>(pRetVal));
												command.EndLibCall();
											}
										}
									} finally
									{
										workspace.Release();
									}
								}

						}
						// Read access is requested before element 0 is fetched, so the status
						// cuSolver wrote on the GPU becomes the returned value.
						retVal.Value.BeginRead ();
						return retVal.Value [0];
					};

					// With no scheduling queue the delegate runs at once on this thread; otherwise
					// A is declared ReadWrite so the queue can order this call against other users
					// of A.
					if (ctx.globalSchedulingQueue == null) {
						retValue = execFunc ();
					} else {
						retValue = ctx.globalSchedulingQueue.LaunchImmediately (ctx.engine, 
							new QValue[] { A }, 
							new ReadWriteModes[] { ReadWriteModes.ReadWrite }, 
							execFunc);
					}
				}
			} else
			{
				// Mirrors the real branch, using cuFloatComplex or cuDoubleComplex pointers and
				// the C or Z routines.
				ComplexMatrix mA = (ComplexMatrix)A;
				CheckDimensions(ctx, mA.dim1 == mA.dim2);

				using (AutoReleasable<Matrix> retVal = new AutoReleasable<Matrix>(ctx.engine.MatrixFactory.Alloc(AllocationFlags.ForceGPUTarget, typeof(int), new int[] { 1, 1 }))) {

					Func<QValue> execFunc = delegate() {
						EnterFunction("blas_chol", out ctx);
						ctx.CheckInitSolve ();

						using (ICommand command = ctx.engine.CreateCommand())
						{
							using (IPin pA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.ReadWrite))
								using (IPin pRetVal = ctx.engine.PinObject(retVal.Value, ctx.target, ReadWriteModes.Write)) {
									command.Add (pA);
									command.Add(pRetVal);

									// get workspace size
									if (ctx.isSinglePrecision)
									{
										workspaceSize = ctx.solveDense.PotrfBufferSize(fillMode, mA.dim1, GetCUDAPointer<cuFloatComplex>(pA), mA.dim2);
									} else
									{
										workspaceSize = ctx.solveDense.PotrfBufferSize(fillMode, mA.dim1, GetCUDAPointer<cuDoubleComplex>(pA), mA.dim2);
									}

									// The workspace is typed NativeComplexType because the complex
									// routines count their workspace in complex elements.
									Matrix workspace = ctx.engine.MatrixFactory.Alloc(AllocationFlags.ForceGPUTarget, 
										ctx.engine.TypeEnvironment.NativeComplexType, new int[] { 1, workspaceSize });
									try
									{
										using (IPin pWorkspace = ctx.engine.PinObject(workspace, ctx.target, ReadWriteModes.ReadWrite))
										{
											command.Add(pWorkspace);

											ctx.Select();
											ctx.solveDense.SetStream(GetStream(command));

											if (ctx.isSinglePrecision)
											{
												command.BeginLibCall("cuSolver", "Cpotrf");
												ctx.solveDense.Potrf(fillMode, mA.dim1, GetCUDAPointer<cuFloatComplex>(pA), mA.dim2, GetCUDAPointer<cuFloatComplex>(pWorkspace), workspaceSize, GetCUDAPointer<int>(pRetVal));
												command.EndLibCall();
											} else
											{
												command.BeginLibCall("cuSolver", "Zpotrf");
												ctx.solveDense.Potrf(fillMode, mA.dim1, GetCUDAPointer<cuDoubleComplex>(pA), mA.dim2, GetCUDAPointer<cuDoubleComplex>(pWorkspace), workspaceSize, GetCUDAPointer<int>(pRetVal));
												command.EndLibCall();
											}
										}
									} finally
									{
										workspace.Release();
									}
								}

						}
						// Same read-back as the real branch: the int status becomes the return
						// value.
						retVal.Value.BeginRead ();
						return retVal.Value [0];
					};

					// Same dispatch as the real branch, with A again declared ReadWrite.
					if (ctx.globalSchedulingQueue == null) {
						retValue = execFunc ();
					} else {
						retValue = ctx.globalSchedulingQueue.LaunchImmediately (ctx.engine, 
							new QValue[] { A }, 
							new ReadWriteModes[] { ReadWriteModes.ReadWrite }, 
							execFunc);
					}
				}
			}

			return retValue;
		}

		/// <summary>
		/// Solves with a factor from blas_chol: A is only read, and X is overwritten with the
		/// solution; up must match the value given to blas_chol, since it selects the same fill
		/// mode.
		/// </summary>
		[Category("Linear algebra/BLAS")]
		[Description("Function: blas_cholsolve\n\nSolves a linear system of equations using a previous Cholesky decomposition\nobtained using <blas_chol>, using the cuSolver library:\n:A * X = B\nwhere X and B are vectors/matrices (corresponding to multiple right-handed sides)\n\nUsage:\n: function [result] = blas_cholsolve(A, X, up)\n\nParameters:\nA - the Cholesky decomposition of the Hermitian positive definite\nmatrix A obtained using the function <blas_chol>\nX - the input vector/matrix B and the output vector/matrix X\nup - indicates whether A is an upper triangular matrix (up == true),\nor a lower triangular matrix (up == false).\n\nReturns:\nresult - result==0 if the operation is successful.\n\nExample:\n:A = randn(4,5) * 10\n:A = A * transpose(A)\n:L = copy(A)\n:blas_chol(L, true)\n:\n:% solve the linear system A * X = Y\n:Y = [0, 1, 2, 3]\n:X = copy(Y)\n:print \"result=\",blas_cholsolve(L, X, true)\n:print transpose(A * transpose(X))  % Returns [0, 1, 2, 3]\n\nSee also:\n<blas_chol>, <blas_lu>, <blas_lusolve>\n")]
		[Function(flags = BuiltInFunctionFlags.HasSideEffects)]
		public static QValue blas_cholsolve(QValue A, QValue X, QValue qvUp)
		{
			BLASContext ctx;
			QValue retValue = QValue.Empty;
			EnterFunction("blas_solve", out ctx);
			CheckMatrixArg(ctx, A, 0);
			// X is checked as a vector argument but is used as a matrix whose rows are the
			// right-hand sides.
			CheckVectorArg(ctx, X, 1);
			bool up; CheckBoolVal(ctx, qvUp, 2, out up);

			// Both A and X are passed so the real or complex branch is chosen for the pair.
			bool complexTypes = CheckComplexMatrixArg(ctx, A, X);

			// Same inverted mapping as in blas_chol, for the same transposed view.
			FillMode fillMode = up ? FillMode.Lower : FillMode.Upper;

			ctx.CheckInitSolve ();
			if (!complexTypes)
			{
				Matrix mA = (Matrix)A;
				Matrix mX = (Matrix)X;
				// Each row of X must have length n; for a 4x4 factor, a 1x4 X gives nrhs = 1 and
				// ldb = 4, while a 3x4 X solves three systems at once.
				CheckDimensions(ctx, mA.dim1 == mX.dim2);

				// Holds the status from Potrs; released when this block ends, after execFunc has
				// returned.
				using (AutoReleasable<Matrix> retVal = new AutoReleasable<Matrix>(ctx.engine.MatrixFactory.Alloc(AllocationFlags.ForceGPUTarget, typeof(int), new int[] { 1, 1 }))) {

					Func<QValue> execFunc = delegate() {
						EnterFunction("blas_solve", out ctx);
						ctx.CheckInitSolve ();

						using (ICommand command = ctx.engine.CreateCommand())
						{
							// A is pinned Read because the factor is not changed; X is ReadWrite
							// because the solution replaces the right-hand sides.
							using (IPin pA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
								using (IPin pX = ctx.engine.PinObject(mX, ctx.target, ReadWriteModes.ReadWrite))
									using (IPin pRetVal = ctx.engine.PinObject(retVal.Value, ctx.target, ReadWriteModes.Write)) {
										command.Add (pA);
										command.Add (pX);
										command.Add(pRetVal);

										ctx.Select();
										// The solver is bound to this command's stream before
										// Potrs, as in blas_chol.
										ctx.solveDense.SetStream(GetStream(command));

										if (ctx.isSinglePrecision)
										{
											command.BeginLibCall("cuSolver", "Spotrs");
											// Arguments: n = mA.dim1, nrhs = mX.dim1, lda =
											// mA.dim2, ldb = mX.dim2; unlike Potrf, no workspace
											// is queried or allocated.
											ctx.solveDense.Potrs(fillMode, mA.dim1, mX.dim1, GetCUDAPointer<float>(pA), mA.dim2, 
												GetCUDAPointer<float>(pX), mX.dim2, GetCUDAPointer<int>(pRetVal));
											command.EndLibCall();
										} else
										{
											command.BeginLibCall("cuSolver", "Dpotrs");
											ctx.solveDense.Potrs(fillMode, mA.dim1, mX.dim1, GetCUDAPointer<double>(pA), mA.dim2, 
												GetCUDAPointer<double>(pX), mX.dim2, GetCUDAPointer<int>(pRetVal));
											command.EndLibCall();
										}
									}
						}
						// The int status is read back from the GPU and returned.
						retVal.Value.BeginRead ();
						return retVal.Value [0];
					};

					if (ctx.globalSchedulingQueue == null) {
						retValue = execFunc ();
					} else {
						// The access modes line up with the operand array: A Read, X ReadWrite.
						retValue = ctx.globalSchedulingQueue.LaunchImmediately (ctx.engine, 
							new QValue[] { A, X }, 
							new ReadWriteModes[] { ReadWriteModes.Read, ReadWriteModes.ReadWrite }, 
							execFunc);
					}
				}
			} else
			{
				// Mirrors the real branch with complex element pointers and the C or Z routines.
				ComplexMatrix mA = (ComplexMatrix)A;
				ComplexMatrix mX = (ComplexMatrix)X;
				CheckDimensions(ctx, mA.dim1 == mX.dim2);

				using (AutoReleasable<Matrix> retVal = new AutoReleasable<Matrix>(ctx.engine.MatrixFactory.Alloc(AllocationFlags.ForceGPUTarget, typeof(int), new int[] { 1, 1 }))) {

					Func<QValue> execFunc = delegate() {
						EnterFunction("blas_solve", out ctx);
						ctx.CheckInitSolve ();

						using (ICommand command = ctx.engine.CreateCommand())
						{
							using (IPin pA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
								using (IPin pX = ctx.engine.PinObject(mX, ctx.target, ReadWriteModes.ReadWrite))
									using (IPin pRetVal = ctx.engine.PinObject(retVal.Value, ctx.target, ReadWriteModes.Write)) {
										command.Add (pA);
										command.Add (pX);
										command.Add(pRetVal);

										ctx.Select();
										ctx.solveDense.SetStream(GetStream(command));

										if (ctx.isSinglePrecision)
										{
											command.BeginLibCall("cuSolver", "Cpotrs");
											ctx.solveDense.Potrs(fillMode, mA.dim1, mX.dim1, GetCUDAPointer<cuFloatComplex>(pA), mA.dim2, 
												GetCUDAPointer<cuFloatComplex>(pX), mX.dim2, GetCUDAPointer<int>(pRetVal));
											command.EndLibCall();
										} else
										{
											command.BeginLibCall("cuSolver", "Zpotrs");
											ctx.solveDense.Potrs(fillMode, mA.dim1, mX.dim1, GetCUDAPointer<cuDoubleComplex>(pA), mA.dim2, 
												GetCUDAPointer<cuDoubleComplex>(pX), mX.dim2, GetCUDAPointer<int>(pRetVal));
											command.EndLibCall();
										}
									}
						}
						// Same read-back of the status as the real branch.
						retVal.Value.BeginRead ();
						return retVal.Value [0];
					};

					// Same dispatch as the real branch, with A Read and X ReadWrite.
					if (ctx.globalSchedulingQueue == null) {
						retValue = execFunc ();
					} else {
						retValue = ctx.globalSchedulingQueue.LaunchImmediately (ctx.engine, 
							new QValue[] { A, X }, 
							new ReadWriteModes[] { ReadWriteModes.Read, ReadWriteModes.ReadWrite }, 
							execFunc);
					}
				}
			}

			return retValue;
		}

		/// <summary>
		/// Factors A in place and writes row pivots to the int vector P; the status comes back as
		/// in blas_chol, and the result is read by blas_lusolve.
		/// </summary>
		[Category("Linear algebra/BLAS")]
		[Description("Function: blas_lu\n\nPerforms an LU decomposition of the matrix A using the library cuSolver.\nThe result of the operation is stored in the matrices A and P. The LU\ndecomposition is defined as follows:\n:perm(P) * A = L * U\nwhere perm(P) is a permutation matrix (the vector P specifies the\npermutations to be applied in sequence to the rows of an identity matrix,\nthe i-th permutation is given by [i,P[i]]).\n\nUsage:\n: function [result] = blas_lu(A, P : vec[int])\n\nParameters:\nA - the input and output matrix (a matrix of dimensions m x n).\nP - an output permutation vector (a vector of length min(m,n)).\n\nReturns:\nresult - result==0 if the operation is successful. If result>0, the\ndiagonal element of U at position (result-1,result-1) is zero (meaning that\nthe matrix A is singular).\n\nRemarks:\n* the function uses a special storage convention for the matrices U and L,\nthat is also used by the function <blas_lusolve>. To extract these matrices\nuse U=upper_triangle(transpose(A)) and L=lower_triangle_unit(transpose(A))\nwhere lower_triangle_unit() replaces the diagonal elements of A by 1.\n* the function supports both real-valued and complex-valued arguments.\n\nSee also:\n<blas_lusolve>, <blas_chol>, <blas_cholsolve>, <blas_lubatched>\n")]
		[Function(flags = BuiltInFunctionFlags.HasSideEffects)]
		public static QValue blas_lu(QValue A, QValue P)
		{
			BLASContext ctx;
			int workspaceSize;
			QValue retValue = QValue.Empty;
			EnterFunction("blas_lu", out ctx);
			CheckMatrixArg(ctx, A, 0);
			// P must be an int vector because cuSolver writes the pivot indices as ints.
			CheckIntVectorArg(ctx, P, 1);

			// Only A decides the branch; P stays a real int Matrix in both branches.
			bool complexTypes = CheckComplexMatrixArg(ctx, A);

			ctx.CheckInitSolve ();
			if (!complexTypes)
			{
				Matrix mA = (Matrix)A;
				Matrix mP = (Matrix)P;
				// For a 3x5 A, P must hold 3 elements; the transposed 5x3 view that cuSolver sees
				// has the same minimum.
				CheckDimensions(ctx, mP.numel == System.Math.Min(mA.dim1, mA.dim2));

				using (AutoReleasable<Matrix> retVal = new AutoReleasable<Matrix>(ctx.engine.MatrixFactory.Alloc(AllocationFlags.ForceGPUTarget, typeof(int), new int[] { 1, 1 }))) {

					Func<QValue> execFunc = delegate() {
						EnterFunction("blas_lu", out ctx);
						ctx.CheckInitSolve ();

						using (ICommand command = ctx.engine.CreateCommand())
						{
							// P is pinned Write-only because its previous content is overwritten
							// with pivots.
							using (IPin pA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.ReadWrite))
								using (IPin pP = ctx.engine.PinObject(mP, ctx.target, ReadWriteModes.Write))
									using (IPin pRetVal = ctx.engine.PinObject(retVal.Value, ctx.target, ReadWriteModes.Write)) {
										command.Add (pA);
										command.Add (pP);
										command.Add(pRetVal);

										// get workspace size
										if (ctx.isSinglePrecision)
										{
											// m = dim2, n = dim1, lda = dim2 give the transposed
											// view: a stored 3x5 A is seen as 5x3 with leading
											// dimension 5.
											workspaceSize = ctx.solveDense.GetrfBufferSize(mA.dim2, mA.dim1, GetCUDAPointer<float>(pA), mA.dim2);
										} else
										{
											workspaceSize = ctx.solveDense.GetrfBufferSize(mA.dim2, mA.dim1, GetCUDAPointer<double>(pA), mA.dim2);
										}

										// Sized from the query above; Getrf takes no size
										// argument, so this allocation must match what the query
										// returned.
										Matrix workspace = ctx.engine.MatrixFactory.Alloc(AllocationFlags.ForceGPUTarget, 
											ctx.engine.TypeEnvironment.NativeScalarType, new int[] { 1, workspaceSize });
										try
										{
											using (IPin pWorkspace = ctx.engine.PinObject(workspace, ctx.target, ReadWriteModes.ReadWrite))
											{
												command.Add(pWorkspace);

												ctx.Select();
												ctx.solveDense.SetStream(GetStream(command));

												if (ctx.isSinglePrecision)
												{
													command.BeginLibCall("cuSolver", "Sgetrf");
													// Writes L and U over A, pivot indices into P and
													// the status into the 1x1 slot in one call.
													ctx.solveDense.Getrf(mA.dim2, mA.dim1, GetCUDAPointer<float>(pA), mA.dim2, GetCUDAPointer<float>(pWorkspace), 
														GetCUDAPointer<int>(pP), GetCUDAPointer<int>(pRetVal));
													command.EndLibCall();
												} else
												{
													command.BeginLibCall("cuSolver", "Dgetrf");
													ctx.solveDense.Getrf(mA.dim2, mA.dim1, GetCUDAPointer<double>(pA), mA.dim2, GetCUDAPointer<double>(pWorkspace), 
														GetCUDAPointer<int>(pP), GetCUDAPointer<int>(pRetVal));
													command.EndLibCall();
												}
											}
										} finally
										{
											workspace.Release();
										}
									}
						}
						// The int status is read back from the GPU and returned.
						retVal.Value.BeginRead ();
						return retVal.Value [0];
					};

					if (ctx.globalSchedulingQueue == null) {
						retValue = execFunc ();
					} else {
						// A is declared ReadWrite and P Write, matching how they were pinned
						// inside the delegate.
						retValue = ctx.globalSchedulingQueue.LaunchImmediately (ctx.engine, 
							new QValue[] { A, P }, 
							new ReadWriteModes[] { ReadWriteModes.ReadWrite, ReadWriteModes.Write }, 
							execFunc);
					}
				}
			} else
			{
				// The complex branch casts only A to ComplexMatrix; P keeps its int Matrix type.
				ComplexMatrix mA = (ComplexMatrix)A;
				Matrix mP = (Matrix)P;
				CheckDimensions(ctx, mP.numel == System.Math.Min(mA.dim1, mA.dim2));

				using (AutoReleasable<Matrix> retVal = new AutoReleasable<Matrix>(ctx.engine.MatrixFactory.Alloc(AllocationFlags.ForceGPUTarget, typeof(int), new int[] { 1, 1 }))) {

					Func<QValue> execFunc = delegate() {
						EnterFunction("blas_lu", out ctx);
						ctx.CheckInitSolve ();

						using (ICommand command = ctx.engine.CreateCommand())
						{
							using (IPin pA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.ReadWrite))
								using (IPin pP = ctx.engine.PinObject(mP, ctx.target, ReadWriteModes.Write))
									using (IPin pRetVal = ctx.engine.PinObject(retVal.Value, ctx.target, ReadWriteModes.Write)) {
										command.Add (pA);
										command.Add (pP);
										command.Add(pRetVal);

										// get workspace size
										if (ctx.isSinglePrecision)
										{
											workspaceSize = ctx.solveDense.GetrfBufferSize(mA.dim2, mA.dim1, GetCUDAPointer<cuFloatComplex>(pA), mA.dim2);
										} else
										{
											workspaceSize = ctx.solveDense.GetrfBufferSize(mA.dim2, mA.dim1, GetCUDAPointer<cuDoubleComplex>(pA), mA.dim2);
										}

										// The workspace is typed NativeComplexType to match the
										// complex Getrf variants.
										Matrix workspace = ctx.engine.MatrixFactory.Alloc(AllocationFlags.ForceGPUTarget, 
											ctx.engine.TypeEnvironment.NativeComplexType, new int[] { 1, workspaceSize });
										try
										{
											using (IPin pWorkspace = ctx.engine.PinObject(workspace, ctx.target, ReadWriteModes.ReadWrite))
											{
												command.Add(pWorkspace);

												ctx.Select();
												ctx.solveDense.SetStream(GetStream(command));

												if (ctx.isSinglePrecision)
												{
													command.BeginLibCall("cuSolver", "Cgetrf");
													ctx.solveDense.Getrf(mA.dim2, mA.dim1, GetCUDAPointer<cuFloatComplex>(pA), mA.dim2, GetCUDAPointer<cuFloatComplex>(pWorkspace), 
														GetCUDAPointer<int>(pP), GetCUDAPointer<int>(pRetVal));
													command.EndLibCall();
												} else
												{
													command.BeginLibCall("cuSolver", "Zgetrf");
													ctx.solveDense.Getrf(mA.dim2, mA.dim1, GetCUDAPointer<cuDoubleComplex>(pA), mA.dim2, GetCUDAPointer<cuDoubleComplex>(pWorkspace), 
														GetCUDAPointer<int>(pP), GetCUDAPointer<int>(pRetVal));
													command.EndLibCall();
												}
											}
										} finally
										{
											workspace.Release();
										}
									}
						}
						// Same read-back of the status as the real branch.
						retVal.Value.BeginRead ();
						return retVal.Value [0];
					};

					if (ctx.globalSchedulingQueue == null) {
						retValue = execFunc ();
					} else {
						// Same dispatch as the real branch, with the same access modes for A and
						// P.
						retValue = ctx.globalSchedulingQueue.LaunchImmediately (ctx.engine, 
							new QValue[] { A, P }, 
							new ReadWriteModes[] { ReadWriteModes.ReadWrite, ReadWriteModes.Write }, 
							execFunc);
					}
				}
			}

			// The status from whichever branch ran; both branches assign it.
			return retValue;
			
		}
	}
}
