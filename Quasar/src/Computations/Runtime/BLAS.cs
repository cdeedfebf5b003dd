/*
 * Exposes cuBLAS matrix products (general matrix-matrix, matrix-vector and a batched matrix-matrix
 * form) as script functions that take and return QValue arguments. Each of the three product
 * functions first calls EnterFunction to pick this thread's BLASContext, then validates argument
 * kinds and dimensions with the Check helpers and makes sure BLAS is initialized. It then pins the
 * matrices on the device inside an engine command, binds that command's CUDA stream and calls the
 * single- or double-precision cuBLAS routine the context selects. Matrices here are row-major
 * while cuBLAS is column-major, so gemm computes into a transposed buffer and transposes it back
 * before returning. Validation errors go through ThrowArgumentException, which prefixes the
 * function name stored in the context.
 */
using System;
using System.Linq;

using GASS.CUDA;
using GASS.CUDA.Types;

using CudaBlas = GASS.CUDA.BLAS.CudaBlasNativeMethods;
using Operation = GASS.CUDA.BLAS.Operation;

using Quasar.Computations.Math;

namespace Quasar.Computations.Runtime
{
  /// <summary>
  /// This class implements CUDA BLAS functions that call operations from
  /// the CUDA BLAS library (implements BLAS - basic linear algebra subprograms)
  /// </summary>
  public static partial class BLAS
  {
    /// <summary>
    /// Per-thread array of contexts, one per device slot; it stays null on any thread that never
    /// set it up, which EnterFunction reports as "no CUDA context" and blas_version reports as
    /// version 0.
    /// </summary>
    [ThreadStatic]
    private static BLASContext[] _contexts;

    /// <summary>
    /// Picks the context for the current call and stores the function name in it so later argument
    /// errors are prefixed with it; must run before any Check helper, since they all read
    /// ctx.functionName.
    /// </summary>
    private static void EnterFunction(string functionName, out BLASContext ctx)
    {
      var contexts = _contexts;
      if (contexts == null)
        throw new ApplicationException(string.Format("({0}) No CUDA context is available. This function requires a CUDA device.", functionName));

      // The engine of slot 0 is asked for the GPU preference; the result is reduced modulo the
      // array length, so with 2 contexts a preference of 3 selects slot 1, and a failed query
      // falls back to slot 0.
      var engine = contexts[0].engine;
      object res;
      if (engine.QueryProperty(EngineProperties.GPUPreference, 0, out res))
        ctx = _contexts[(int)res % contexts.Length];
      else
        ctx = _contexts[0];

      // A slot can exist in the array but still be null, which is reported separately from a
      // missing array.
      if (ctx == null)
        throw new InvalidOperationException("BLAS context not initialized!");

      ctx.functionName = functionName;
    }

    /// <summary>
    /// Real scalar check used by the real-valued paths; argIndex is zero-based and shown one-based,
    /// so argIndex 5 prints "argument 6".
    /// </summary>
    private static void CheckScalarVal(BLASContext ctx, QValue alpha, int argIndex, out double dAlpha)
    {
      if (alpha.type != QValue.Types.QVT_SCALAR)
        ThrowArgumentException(ctx, "argument {0} should be a scalar value!", 1 + argIndex);

      dAlpha = alpha.ToDouble();
    }

    /// <summary>
    /// Complex scalar check: a real scalar is promoted to a complex value with zero imaginary part,
    /// a complex scalar is copied part by part, and anything else is reported.
    /// </summary>
    private static void CheckScalarVal(BLASContext ctx, QValue alpha, int argIndex, out cuDoubleComplex zAlpha)
    {
      if (alpha.type == QValue.Types.QVT_SCALAR)
        zAlpha = new cuDoubleComplex() { real = alpha.ToDouble() };
      else if (alpha.type == QValue.Types.QVT_COMPLEXSCALAR)
        zAlpha = new cuDoubleComplex() { real = ((Computations.Math.Complex)alpha).re, imag = ((Computations.Math.Complex)alpha).im };
      else
      {
        ThrowArgumentException(ctx, "argument {0} should be a scalar value!", 1 + argIndex);
        // The out parameter must be definitely assigned on every path, and the compiler cannot
        // tell whether ThrowArgumentException returns.
        zAlpha = new cuDoubleComplex();
      }
    }

    private static cuFloatComplex ToFloatComplex(cuDoubleComplex z)
    {
        // Each part is cast from double to float, so precision drops and magnitudes beyond float
        // range become infinity; used to feed the single-precision complex cuBLAS calls.
        return new cuFloatComplex() { real = (float)z.real, imag = (float)z.imag }; // NOTE! this is not 100% safe, it is actually unsafe!
    }

    /// <summary>
    /// Converts cuBLAS complex values back to the library's Complex type, which the gemm and gemv
    /// paths use for the beta == 0 comparison.
    /// </summary>
    private static Computations.Math.Complex ToComplex(cuDoubleComplex z)
    {
      return new Complex(z.real, z.imag);
    }

    private static Computations.Math.Complex ToComplex(cuFloatComplex z)
    {
      return new Complex(z.real, z.imag);
    }

    /// <summary>
    /// Flags such as At and Bt must be real scalars; the scalar is then interpreted as a boolean
    /// through ToBoolean.
    /// </summary>
    private static void CheckBoolVal(BLASContext ctx, QValue at, int argIndex, out bool blAt)
    {
      if (at.type != QValue.Types.QVT_SCALAR)
        ThrowArgumentException(ctx, "argument {0} should be a scalar value!", 1 + argIndex);

      blAt = at.ToBoolean();
    }

    /// <summary>
    /// Accepts either a real matrix of Single or Double elements with at most one dimension, or a
    /// complex matrix with at most one dimension; the two conditions are joined by &amp;&amp; so
    /// the argument fails only if it matches neither form.
    /// </summary>
    private static void CheckVectorArg(BLASContext ctx, QValue a, int argIndex)
    {
      if ((a.type != QValue.Types.QVT_MATRIX || ((Matrix)a.value).numdims > 1 || (((Matrix)a.value).elemTypeId != MatrixElemTypeId.Single && ((Matrix)a.value).elemTypeId != MatrixElemTypeId.Double)) &&
          (a.type != QValue.Types.QVT_COMPLEXMATRIX || ((ComplexMatrix)a.value).numdims > 1))
        ThrowArgumentException(ctx, "argument {0} should be a vector!", 1 + argIndex);
    }

    /// <summary>
    /// Same as CheckVectorArg but without the complex alternative.
    /// </summary>
    private static void CheckRealVectorArg(BLASContext ctx, QValue a, int argIndex)
    {
      if ((a.type != QValue.Types.QVT_MATRIX || ((Matrix)a.value).numdims > 1 || (((Matrix)a.value).elemTypeId != MatrixElemTypeId.Single && ((Matrix)a.value).elemTypeId != MatrixElemTypeId.Double)))
        ThrowArgumentException(ctx, "argument {0} should be a vector!", 1 + argIndex);
    }

    /// <summary>
    /// Only Int32 real matrices with at most one dimension pass.
    /// </summary>
    private static void CheckIntVectorArg(BLASContext ctx, QValue a, int argIndex)
    {
      if (a.type != QValue.Types.QVT_MATRIX || ((Matrix)a.value).numdims > 1 || ((Matrix)a.value).elemTypeId != MatrixElemTypeId.Int32)
        ThrowArgumentException(ctx, "argument {0} should be a vector!", 1 + argIndex);
    }

    /// <summary>
    /// Only Int32 real matrices with at most two dimensions pass.
    /// </summary>
    private static void CheckIntMatrixArg(BLASContext ctx, QValue a, int argIndex)
    {
      if (a.type != QValue.Types.QVT_MATRIX || ((Matrix)a.value).numdims > 2 || ((Matrix)a.value).elemTypeId != MatrixElemTypeId.Int32)
        ThrowArgumentException(ctx, "argument {0} should be a vector!", 1 + argIndex);
    }

    /// <summary>
    /// Real Single/Double or complex, with at most two dimensions; a vector therefore also passes
    /// as a matrix.
    /// </summary>
    private static void CheckMatrixArg(BLASContext ctx, QValue a, int argIndex)
    {
      if ((a.type != QValue.Types.QVT_MATRIX || ((Matrix)a.value).numdims > 2 || (((Matrix)a.value).elemTypeId != MatrixElemTypeId.Single && ((Matrix)a.value).elemTypeId != MatrixElemTypeId.Double)) &&
          (a.type != QValue.Types.QVT_COMPLEXMATRIX || ((ComplexMatrix)a.value).numdims > 2))
        ThrowArgumentException(ctx, "argument {0} should be a matrix!", 1 + argIndex);
    }

    /// <summary>
    /// Requires exactly three dimensions; the first dimension is treated by gemmbatched as the
    /// batch count.
    /// </summary>
    private static void CheckCubeArg(BLASContext ctx, QValue a, int argIndex)
    {
      if ((a.type != QValue.Types.QVT_MATRIX || ((Matrix)a.value).numdims != 3 || (((Matrix)a.value).elemTypeId != MatrixElemTypeId.Single && ((Matrix)a.value).elemTypeId != MatrixElemTypeId.Double)) &&
          (a.type != QValue.Types.QVT_COMPLEXMATRIX || ((ComplexMatrix)a.value).numdims != 3))
        ThrowArgumentException(ctx, "argument {0} should be a cube!", 1 + argIndex);
    }

    // Check if all arguments are complex matrices
    private static bool CheckComplexMatrixArg(BLASContext ctx, params QValue[] args)
    {
      // Decides which cuBLAS family (S/D versus C/Z) to use; since vectors and cubes are also
      // QVT_MATRIX or QVT_COMPLEXMATRIX, this works for every caller, and an empty argument list
      // counts as real.
      bool complex = false;
      if (args.All(a => a.type == QValue.Types.QVT_MATRIX))
        complex = false;
      else if (args.All(a => a.type == QValue.Types.QVT_COMPLEXMATRIX))
        complex = true;
      else
        ThrowArgumentException(ctx, "cannot mix real-valued matrix arguments with complex-valued matrix arguments!");

      return complex;
    }

    /// <summary>
    /// Like CheckMatrixArg but with no limit on the number of dimensions.
    /// </summary>
    private static void CheckMatrixArgAnyDim(BLASContext ctx, QValue a, int argIndex)
    {
      if ((a.type != QValue.Types.QVT_MATRIX || (((Matrix)a.value).elemTypeId != MatrixElemTypeId.Single && ((Matrix)a.value).elemTypeId != MatrixElemTypeId.Double)) &&
          (a.type != QValue.Types.QVT_COMPLEXMATRIX))
        ThrowArgumentException(ctx, "argument {0} should be a matrix!", 1 + argIndex);
    }

    /// <summary>
    /// Callers pass the result of a dimension equality test; a false value produces the generic
    /// dimension error.
    /// </summary>
    private static void CheckDimensions(BLASContext ctx, bool success)
    {
      if (!success)
        ThrowArgumentException(ctx, "invalid matrix dimensions or incompatible matrix types for this operation!");
    }

    /// <summary>
    /// The message is built from the format and the one-based argument index, then prefixed with
    /// the name set by EnterFunction, for example "blas_gemm - argument 2 should be a matrix!".
    /// </summary>
    private static void ThrowArgumentException(BLASContext context, string format, params object[] args)
    {
      CoreLibrary.error(context.functionName + " - " +  string.Format(format, args));
    }

    /// <summary>
    /// Asks the command for its CUDA stream so the cuBLAS call is queued on the stream tied to the
    /// pinned buffers.
    /// </summary>
    private static CUstream GetStream(ICommand cmd)
    {
      object s1 = cmd.GetStream(PointerTypes.CUDADevicePointer);
      return s1 is CUstream ? (CUstream)s1 : new CUstream(); // null CUstream result in default stream (aka null stream)
    }

    /// <summary>
    /// The pinned object's device address arrives as an IntPtr and is widened to ulong to build the
    /// CUdeviceptr passed to the native cuBLAS calls.
    /// </summary>
    private static CUdeviceptr GetCUDAPointer(IPin pin)
    {
      return (CUdeviceptr)(ulong)pin.GetPointer(PointerTypes.CUDADevicePointer).ToInt64();
    }

    /// <summary>
    /// Typed wrapper over the same address; a null pin yields the default value, and size defaults
    /// to -1, which is passed through unchanged.
    /// </summary>
    internal static CudaDeviceVariable<T> GetCUDAPointer<T>(IPin pin, int size = -1) where T: struct
    {
      if (pin == null)
        return default(CudaDeviceVariable<T>);

      return new CudaDeviceVariable<T>((CUdeviceptr)(ulong)pin.GetPointer(PointerTypes.CUDADevicePointer).ToInt64(), size);
    }

    /// <summary>
    /// blas_version: returns the version of the current CUDA BLAS library
    /// </summary>
    [System.ComponentModel.Category("Linear algebra/BLAS")]
    [System.ComponentModel.Description(
      "Function: blas_version\n\n" +
      "Returns the version of the currently installed cuBLAS library.\n\n" +
      "Usage:\n" +
      ": function [ver : scalar] = blas_version()\n\n" +
      "Returns:\n" +
      "ver - the current version of cuBLAS, or 0 if cuBLAS is not available\n")]
    [Function()]
    public static QValue blas_version()
    {
      // Returns 0 rather than failing when this thread has no context array, slot 0 is empty, or
      // BLAS cannot be initialized.
      var ctx = _contexts == null ? null : _contexts[0];
      if (ctx == null) return new QValue(0);
      if (!ctx.TryCheckInitBLAS())
        return new QValue(0);

      var ver = ctx.blas.GetVersion();
      // The version text from ToString(2) is parsed with the invariant culture so a dot is read as
      // the decimal separator whatever the current locale is.
      return (QValue)double.Parse(ver.ToString(2), System.Globalization.CultureInfo.InvariantCulture);
    }


    /// <summary>
    /// blas_gemm: Calculates the matrix-matrix product C = alpha * op(A) * op(B) + beta * C
    /// </summary>
    [System.ComponentModel.Category("Linear algebra/BLAS")]
    [System.ComponentModel.Description(
      "Function: blas_gemm\n\n" +
      "Efficiently calculates the matrix-matrix multiplication and addition\n" +
      "using the cuBLAS/BLAS library:\n\n" +
      ": C = alpha * op(A) * op(B) + beta * C\n" +
      "where\n" +
      ": op(A) = At ? transpose(A) : A\n" +
      ": op(B) = Bt ? transpose(B) : B\n\n" +
      "Usage:\n" +
      ": function y = blas_gemm(A, B, C, At, Bt, alpha, beta)\n\n" +
      "The dimensions of all matrices should match appropriately for the operation\n" +
      "to complete successfully.\n\n" +
      "Parameters:\n" +
      "A - the input matrix A\n" +
      "B - the input matrix B\n" +
      "C - the input/output matrix C\n" +
      "At - boolean indicating whether to transpose A\n" +
      "Bt - boolean indicating whether to transpose B\n" +
      "alpha - a scaling factor for the first term (a scalar number)\n" +
      "beta - a scaling factor for the second term (a scalar number)\n\n" +
      "Notes:\n" +
      "* if beta == 0, the function will overwrite the output matrix. For this purpose,\n" +
      "the output matrix need not be initialized.\n" +
      "* the function supports both real-valued and complex-valued arguments,\n" +
      "however real-valued and complex-valued arguments should not be mixed within\n" +
      "one function call.\n\n" +
      "Returns:\n" +
      "y - a reference to the resulting matrix C\n\n" +
      "See also:\n" +
      "<blas_gemv>, <blas_geam>\n")]
    [Function(flags = BuiltInFunctionFlags.HasSideEffects)]
    public static QValue blas_gemm(QValue A, QValue B, QValue C, QValue At, QValue Bt, QValue alpha, QValue beta)
    {
      BLASContext ctx;
      // Must run first: every check below reads the function name it stores in ctx.
      EnterFunction("blas_gemm", out ctx);

      bool tranA, tranB;
      double dAlpha = 0.0, dBeta = 0.0;
      cuDoubleComplex zAlpha = new cuDoubleComplex(), zBeta = new cuDoubleComplex();

      // Check input arguments validity
      CheckMatrixArg(ctx, A, 0);
      CheckMatrixArg(ctx, B, 1);
      CheckMatrixArg(ctx, C, 2);
      CheckBoolVal(ctx, At, 3, out tranA);
      CheckBoolVal(ctx, Bt, 4, out tranB);
      // Runs after the per-argument shape checks so a wrong argument kind is reported before the
      // real/complex mismatch; the result selects both the scalar parsing and the cuBLAS family.
      bool isComplex = CheckComplexMatrixArg(ctx, A, B, C);
      // Real calls take alpha and beta as doubles; complex calls take them as complex values so a
      // complex scaling factor is allowed.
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

      // BLAS is initialized only after every argument check has passed, and before the handle is
      // used below.
      ctx.CheckInitBLAS();

      // NOTE! matrices are stored in row-major ordering:
      // C = op(A)*op(B)
      // <=> C^T = op(B)^T * op(A)^T

      if (!isComplex)
      {
        var mA = (Matrix)A;
        var mB = (Matrix)B;
        var mC = (Matrix)C;

        // Inner dimensions of op(A) and op(B) must agree; for A 3x4, B 4x5, C 3x5 with no
        // transposes this checks 4 == 4, then 3 == C.dim1 and 5 == C.dim2.
        CheckDimensions(ctx, (tranA ? mA.dim1 : mA.dim2) == (tranB ? mB.dim2 : mB.dim1));
        CheckDimensions(ctx, (tranA ? mA.dim2 : mA.dim1) == mC.dim1);
        CheckDimensions(ctx, (tranB ? mB.dim1 : mB.dim2) == mC.dim2);

        // D receives the transposed result C^T; when beta is nonzero the old C must be fed in
        // transposed as well, while with beta 0 a square C is only written and can be used directly.
        var mD = (dBeta == 0.0 && mC.dim1 == mC.dim2) ? mC : (Matrix)blas_transpose(mC); // output matrix D is always transposed
        // The extra reference balances the Release in the finally block, which otherwise frees the
        // temporary transposed copy; in this square, beta == 0 case C's own storage receives the
        // product in transposed layout.
        if (dBeta == 0.0 && mC.dim1 == mC.dim2)
          mD.Addref(); // if we just transposed a matrix from blas_trasponse(mC), the returned matrix must be Released

        // Computations:
        using (var cmd = ctx.engine.CreateCommand())
        {
          // A and B are only read; D is pinned write-only when beta is 0 because cuBLAS then does
          // not read its old contents.
          using (var pA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
          using (var pB = ctx.engine.PinObject(mB, ctx.target, ReadWriteModes.Read))
          using (var pD = ctx.engine.PinObject(mD, ctx.target, dBeta == 0.0 ? ReadWriteModes.Write : ReadWriteModes.ReadWrite))
          {
            cmd.Add(pA);
            cmd.Add(pB);
            cmd.Add(pD);

            // The context is selected and bound to the command's stream before the native call so
            // it runs on the selected device in order with the pinned buffers.
            ctx.Select();
            ctx.SetStream(BLAS.GetStream(cmd));

            // m, n and k for cuBLAS: with A 3x4, B 4x5 and no transposes, dimA2 = 3, dimB1 = 5,
            // dimA1 = 4; cuBLAS sees A as a column-major 4x3 with lda 4 and transposes it back to
            // A, so the column-major 3x5 result with ldc 3 is C^T in row-major.
            int dimA1 = tranA ? mA.dim1 : mA.dim2;
            int dimA2 = tranA ? mA.dim2 : mA.dim1;
            int dimB1 = tranB ? mB.dim1 : mB.dim2;
            int dimB2 = tranB ? mB.dim2 : mB.dim1;

            // Precision comes from the context, not from the element type of the matrices; alpha
            // and beta are narrowed to float for the S routine.
            if (ctx.isSinglePrecision)
            {
              float fAlpha = (float)dAlpha;
              float fBeta = (float)dBeta;

              cmd.BeginLibCall("cuBLAS", "cublasSgemm_v2");
              // cuBLAS is column-major and these matrices are row-major, so the buffer cuBLAS sees
              // is the transpose; each op is therefore flipped (At true maps to NonTranspose) and
              // the leading dimension of A and B is the row length dim2.
              CheckError(CudaBlas.cublasSgemm_v2(ctx.blas.CublasHandle, tranA ? Operation.NonTranspose : Operation.Transpose, tranB ? Operation.NonTranspose : Operation.Transpose,
                dimA2, dimB1, dimA1, ref fAlpha, GetCUDAPointer(pA), mA.dim2, GetCUDAPointer(pB), mB.dim2, ref fBeta, GetCUDAPointer(pD), mC.dim1));
              // BeginLibCall and EndLibCall bracket exactly one native call on the command.
              cmd.EndLibCall();
            }
            else if (ctx.isDoublePrecision)
            {
              cmd.BeginLibCall("cuBLAS", "cublasDgemm_v2");
              CheckError(CudaBlas.cublasDgemm_v2(ctx.blas.CublasHandle, tranA ? Operation.NonTranspose : Operation.Transpose, tranB ? Operation.NonTranspose : Operation.Transpose,
                dimA2, dimB1, dimA1, ref dAlpha, GetCUDAPointer(pA), mA.dim2, GetCUDAPointer(pB), mB.dim2, ref dBeta, GetCUDAPointer(pD), mC.dim1));
              cmd.EndLibCall();
            }
            else
            {
              // Reached only when the context reports neither single nor double precision.
              throw new NotSupportedException();
            }
          }
        }
        // end computations

        try
        {
          // Transposes D back into row-major C layout for the result; the finally block then drops
          // the reference held on mD.
          return blas_transpose(mD);
        }
        finally { CoreLibrary.Release(mD); }
      }
      else // complex case
      {
        var mA = (ComplexMatrix)A;
        var mB = (ComplexMatrix)B;
        var mC = (ComplexMatrix)C;

        CheckDimensions(ctx, (tranA ? mA.dim1 : mA.dim2) == (tranB ? mB.dim2 : mB.dim1));
        CheckDimensions(ctx, (tranA ? mA.dim2 : mA.dim1) == mC.dim1);
        CheckDimensions(ctx, (tranB ? mB.dim1 : mB.dim2) == mC.dim2);

        // Same choice as the real path, with beta == 0 tested through the Complex equality on both
        // parts.
        var mD = (ToComplex(zBeta) == new Complex(0.0, 0.0) && mC.dim1 == mC.dim2) ? mC : (ComplexMatrix)blas_transpose(mC); // output matrix D is always transposed
        if (ToComplex(zBeta) == new Complex(0.0, 0.0) && mC.dim1 == mC.dim2)
          mD.Addref(); // if we just transposed a matrix from blas_trasponse(mC), the returned matrix must be Released

        // Computations:
        using (var cmd = ctx.engine.CreateCommand())
        {
          using (var pA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
          using (var pB = ctx.engine.PinObject(mB, ctx.target, ReadWriteModes.Read))
          using (var pD = ctx.engine.PinObject(mD, ctx.target, ToComplex(zBeta) == new Complex(0.0, 0.0) ? ReadWriteModes.Write : ReadWriteModes.ReadWrite))
          {
            cmd.Add(pA);
            cmd.Add(pB);
            cmd.Add(pD);

            ctx.Select();
            ctx.SetStream(BLAS.GetStream(cmd));

            int dimA1 = tranA ? mA.dim1 : mA.dim2;
            int dimA2 = tranA ? mA.dim2 : mA.dim1;
            int dimB1 = tranB ? mB.dim1 : mB.dim2;
            int dimB2 = tranB ? mB.dim2 : mB.dim1;

            if (ctx.isSinglePrecision)
            {
              // Both scaling factors are narrowed to float parts for the single-precision C
              // routine.
              cuFloatComplex fAlpha = BLAS.ToFloatComplex(zAlpha);
              cuFloatComplex fBeta = BLAS.ToFloatComplex(zBeta);

              cmd.BeginLibCall("cuBLAS", "cublasCgemm_v2");
              CheckError(CudaBlas.cublasCgemm_v2(ctx.blas.CublasHandle, tranA ? Operation.NonTranspose : Operation.Transpose, tranB ? Operation.NonTranspose : Operation.Transpose,
                dimA2, dimB1, dimA1, ref fAlpha, GetCUDAPointer(pA), mA.dim2, GetCUDAPointer(pB), mB.dim2, ref fBeta, GetCUDAPointer(pD), mC.dim1));
              cmd.EndLibCall();
            }
            else if (ctx.isDoublePrecision)
            {
              cmd.BeginLibCall("cuBLAS", "cublasZgemm_v2");
              CheckError(CudaBlas.cublasZgemm_v2(ctx.blas.CublasHandle, tranA ? Operation.NonTranspose : Operation.Transpose, tranB ? Operation.NonTranspose : Operation.Transpose,
                dimA2, dimB1, dimA1, ref zAlpha, GetCUDAPointer(pA), mA.dim2, GetCUDAPointer(pB), mB.dim2, ref zBeta, GetCUDAPointer(pD), mC.dim1));
              cmd.EndLibCall();
            }
            else
            {
              throw new NotSupportedException();
            }
          }
        }
        // end computations

        try
        {
          // As in the real path, the transposed buffer is turned back into C layout and the extra
          // reference on mD is released.
          return blas_transpose(mD);
        }
        finally { CoreLibrary.Release((QValue)mD); }
      }
    }

    /// <summary>
    /// Batched form over cubes whose first dimension is the batch count and whose last two
    /// dimensions form each matrix; it is not a public script function.
    /// </summary>
    private static QValue blas_gemmbatched(QValue A, QValue B, QValue C, QValue At, QValue Bt, QValue alpha, QValue beta)
    {
      BLASContext ctx;
      EnterFunction("blas_gemmbatched", out ctx);

      bool tranA, tranB;
      double dAlpha = 0.0, dBeta = 0.0;
      cuDoubleComplex zAlpha = new cuDoubleComplex(), zBeta = new cuDoubleComplex();

      // Check input arguments validity
      CheckCubeArg(ctx, A, 0);
      CheckCubeArg(ctx, B, 1);
      CheckCubeArg(ctx, C, 2);
      CheckBoolVal(ctx, At, 3, out tranA);
      CheckBoolVal(ctx, Bt, 4, out tranB);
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

      // NOTE! matrices are stored in row-major ordering:
      // C = op(A)*op(B)
      // <=> C^T = op(B)^T * op(A)^T

      if (!isComplex)
      {
        var mA = (Matrix)A;
        var mB = (Matrix)B;
        var mC = (Matrix)C;

        // Per-slice shape checks use dim2 and dim3, and the last check requires the same batch
        // count in A, B and C; for example A 10x3x4, B 10x4x5, C 10x3x5.
        CheckDimensions(ctx, (tranA ? mA.dim2 : mA.dim3) == (tranB ? mB.dim3 : mB.dim2));
        CheckDimensions(ctx, (tranA ? mA.dim3 : mA.dim2) == mC.dim2);
        CheckDimensions(ctx, (tranB ? mB.dim2 : mB.dim3) == mC.dim3);
        CheckDimensions(ctx, mA.dim1 == mB.dim1 && mA.dim1 == mC.dim1);

        // Unlike blas_gemm, C is used directly whenever beta is 0, whatever the shape of its
        // slices.
        var mD = dBeta == 0.0 ? mC : (Matrix)blas_transpose(mC); // output matrix D is always transposed
        if (dBeta == 0.0)
          mD.Addref(); // if we just transposed a matrix from blas_trasponse(mC), the returned matrix must be Released

        // Computations:
        Func<QValue> func = () =>
        {
          throw new NotSupportedException("gemmBatched currently not supported");
        };
        // end computations

        if (ctx.globalSchedulingQueue == null)
          func();
        else
          ctx.globalSchedulingQueue.Schedule(ctx.engine, new QValue[] { mA, mB, mD },
            new ReadWriteModes[] { ReadWriteModes.Read, ReadWriteModes.Read, dBeta == 0.0 ? ReadWriteModes.Write : ReadWriteModes.ReadWrite }, func);

        // The transpose and release run after func has either run now or been queued on the
        // scheduling queue.
        try
        {
          return blas_transpose(mD);
        }
        finally { CoreLibrary.Release(mD); }
      }
      else // complex case
      {
        var mA = (ComplexMatrix)A;
        var mB = (ComplexMatrix)B;
        var mC = (ComplexMatrix)C;

        CheckDimensions(ctx, (tranA ? mA.dim2 : mA.dim3) == (tranB ? mB.dim3 : mB.dim2));
        CheckDimensions(ctx, (tranA ? mA.dim3 : mA.dim2) == mC.dim2);
        CheckDimensions(ctx, (tranB ? mB.dim2 : mB.dim3) == mC.dim3);
        CheckDimensions(ctx, mA.dim1 == mB.dim1 && mA.dim1 == mC.dim1);

        // Chooses the output buffer with the same beta == 0 rule as the real batched path.
        var mD = BLAS.ToComplex(zBeta) == new Complex(0.0, 0.0) ? mC : (ComplexMatrix)blas_transpose(mC); // output matrix D is always transposed
        if (BLAS.ToComplex(zBeta) == new Complex(0.0, 0.0))
          mD.Addref(); // if we just transposed a matrix from blas_trasponse(mC), the returned matrix must be Released


        // The work is wrapped in a delegate so it can either run at once or be handed to the
        // scheduling queue with the access modes of A, B and D.
        Func<QValue> func = () =>
        {
          using (var cmd = ctx.engine.CreateCommand())
          {
            using (var pA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
            using (var pB = ctx.engine.PinObject(mB, ctx.target, ReadWriteModes.Read))
            using (var pD = ctx.engine.PinObject(mD, ctx.target, BLAS.ToComplex(zBeta) == new Complex(0.0, 0.0) ? ReadWriteModes.Write : ReadWriteModes.ReadWrite))
            {
              cmd.Add(pA);
              cmd.Add(pB);
              cmd.Add(pD);

              // The command's stream is bound before the batched call, as in the other functions.
              ctx.SetStream(BLAS.GetStream(cmd));

              int dimA1 = tranA ? mA.dim1 : mA.dim2;
              int dimA2 = tranA ? mA.dim2 : mA.dim1;
              int dimB1 = tranB ? mB.dim1 : mB.dim2;
              int dimB2 = tranB ? mB.dim2 : mB.dim1;

              if (ctx.isSinglePrecision)
              {
                cuFloatComplex fAlpha = BLAS.ToFloatComplex(zAlpha);
                cuFloatComplex fBeta = BLAS.ToFloatComplex(zBeta);

                cmd.BeginLibCall("cuBLAS", "cublasCgemmBatched");
                // Each slice is dim2*dim3 elements, so that product is the stride between
                // consecutive matrices, and mA.dim1 is passed as the batch count.
                CheckError(CudaBlas.cublasCgemmBatched(
                  ctx.blas.CublasHandle,
                  tranA ? Operation.NonTranspose : Operation.Transpose,
                  tranB ? Operation.NonTranspose : Operation.Transpose,
                  dimA2, dimB1, dimA1,
                  ref fAlpha,
                  GetCUDAPointer(pA), mA.dim2, mA.dim2*mA.dim3,
                  GetCUDAPointer(pB), mB.dim2, mB.dim2*mB.dim3,
                  ref fBeta,
                  GetCUDAPointer(pD), mC.dim2, mC.dim2*mC.dim3,
                  mA.dim1));
                cmd.EndLibCall();
              }
              else if (ctx.isDoublePrecision)
              {
                cmd.BeginLibCall("cuBLAS", "cublasZgemmBatched");
                CheckError(CudaBlas.cublasZgemmBatched(
                  ctx.blas.CublasHandle,
                  tranA ? Operation.NonTranspose : Operation.Transpose,
                  tranB ? Operation.NonTranspose : Operation.Transpose,
                  dimA2, dimB1, dimA1,
                  ref zAlpha,
                  GetCUDAPointer(pA), mA.dim2, mA.dim2 * mA.dim3,
                  GetCUDAPointer(pB), mB.dim2, mB.dim2 * mB.dim3,
                  ref zBeta,
                  GetCUDAPointer(pD), mC.dim2, mC.dim2 * mC.dim3,
                  mA.dim1));
                cmd.EndLibCall();
              }
              else
              {
                throw new NotSupportedException();
              }
            }
          }
          // The delegate must return a QValue for the scheduler's Func<QValue> type; the real
          // output is written into mD.
          return QValue.Empty;
        };
        // end computations

        if (ctx.globalSchedulingQueue == null)
          func();
        else
          ctx.globalSchedulingQueue.Schedule(ctx.engine, new QValue[] { mA, mB, mD },
            new ReadWriteModes[] { ReadWriteModes.Read, ReadWriteModes.Read, BLAS.ToComplex(zBeta) == new Complex(0.0, 0.0) ? ReadWriteModes.Write : ReadWriteModes.ReadWrite }, func);

        try
        {
          // Returns the transposed D and releases the reference taken on mD, whether it was the
          // Addref on C or the temporary copy.
          return blas_transpose(mD);
        }
        finally { CoreLibrary.Release((QValue)mD); }
      }
    }
    
    /// <summary>
    /// blas_gemv: Calculates the matrix-vector product C = alpha * op(A) * x + beta * y
    /// </summary>
    [System.ComponentModel.Category("Linear algebra/BLAS")]
    [System.ComponentModel.Description(
      "Function: blas_gemv\n\n" +
      "Efficiently calculates the matrix-vector multiplication using the\n" +
      "cuBLAS/BLAS library:\n\n" +
      ":Y = alpha*op(A)*X + beta*Y\n" +
      "where\n" +
      ": op(A) = At ? transpose(A) : A\n\n" +
      "Usage:\n" +
      ": function [] = blas_gemv(A, X, Y, At, alpha, beta)\n\n" +
      "Parameters:\n" +
      "A - the input matrix A\n" +
      "X - the input vector X\n" +
      "Y - the output vector Y\n" +
      "At - boolean indicating whether to transpose A\n" +
      "alpha - a scaling factor for the first term (a scalar number)\n" +
      "beta - a scaling factor for the second term (a scalar number)\n\n" +
      "Notes:\n" +
      "* if beta == 0, the function will overwrite the output vector. For this purpose,\n" +
      "the vector matrix need not be initialized.\n" +
      "* the function supports both real-valued and complex-valued arguments,\n" +
      "however real-valued and complex-valued arguments should not be mixed within\n" +
      "one function call.\n")]
    [Function(flags = BuiltInFunctionFlags.HasSideEffects | BuiltInFunctionFlags.SupportsReorderedScheduling)]
    public static QValue blas_gemv(QValue A, QValue X, QValue Y, QValue At, QValue alpha, QValue beta)
    {
      // gemv writes its result into Y in place and returns Empty.
      BLASContext ctx;
      EnterFunction("blas_gemv", out ctx);

      bool tranA;
      double dAlpha = 0.0, dBeta = 0.0;
      cuDoubleComplex zAlpha = new cuDoubleComplex(), zBeta = new cuDoubleComplex();

      // Check input arguments validity
      CheckMatrixArg(ctx, A, 0);
      // X and Y must be one-dimensional; both still go through the real/complex consistency check
      // with A below.
      CheckVectorArg(ctx, X, 1);
      CheckVectorArg(ctx, Y, 2);
      CheckBoolVal(ctx, At, 3, out tranA);
      bool isComplex = CheckComplexMatrixArg(ctx, A, X, Y);
      if (!isComplex)
      {
        CheckScalarVal(ctx, alpha, 4, out dAlpha);
        CheckScalarVal(ctx, beta, 5, out dBeta);
      }
      else
      {
        CheckScalarVal(ctx, alpha, 4, out zAlpha);
        CheckScalarVal(ctx, beta, 5, out zBeta);
      }

      ctx.CheckInitBLAS();

      if (!isComplex)
      {
        var mA = (Matrix)A;
        var mX = (Matrix)X;
        var mY = (Matrix)Y;

        // The vector length must match the columns of op(A); Y's length must match op(A)'s
        // rows.
        CheckDimensions(ctx, (tranA ? mA.dim1 : mA.dim2) == mX.numel);
        // With A 3x4 and no transpose, X must hold 4 elements and Y 3; with At true the roles
        // swap, so X needs 3 and Y 4.
        CheckDimensions(ctx, (tranA ? mA.dim2 : mA.dim1) == mY.numel);
        
        // Computations:
        using (var cmd = ctx.engine.CreateCommand())
        {
          using (var pA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
          using (var pX = ctx.engine.PinObject(mX, ctx.target, ReadWriteModes.Read))
          using (var pY = ctx.engine.PinObject(mY, ctx.target, dBeta == 0.0 ? ReadWriteModes.Write : ReadWriteModes.ReadWrite))
          {
            cmd.Add(pA);
            cmd.Add(pX);
            cmd.Add(pY);

            ctx.Select();
            ctx.SetStream(BLAS.GetStream(cmd));

            // With A 3x4, cuBLAS is given m = 4, n = 3 and lda = 4, so it sees the column-major
            // 4x3 matrix A^T; op Transpose (At false) brings it back to A, giving Y = A*X with 3
            // entries.
            if (ctx.isSinglePrecision)
            {
              float fAlpha = (float)dAlpha;
              float fBeta = (float)dBeta;

              cmd.BeginLibCall("cuBLAS", "cublasSgemv_v2");
              // Increments of 1 mean X and Y are read and written as contiguous element arrays.
              CheckError(CudaBlas.cublasSgemv_v2(ctx.blas.CublasHandle, tranA ? Operation.NonTranspose : Operation.Transpose, mA.dim2, mA.dim1, ref fAlpha, GetCUDAPointer(pA),
                mA.dim2, GetCUDAPointer(pX), 1, ref fBeta, GetCUDAPointer(pY), 1));
              cmd.EndLibCall();
            }
            else
            {
              cmd.BeginLibCall("cuBLAS", "cublasDgemv_v2");
              CheckError(CudaBlas.cublasDgemv_v2(ctx.blas.CublasHandle, tranA ? Operation.NonTranspose : Operation.Transpose, mA.dim2, mA.dim1, ref dAlpha, GetCUDAPointer(pA),
                mA.dim2, GetCUDAPointer(pX), 1, ref dBeta, GetCUDAPointer(pY), 1));
              cmd.EndLibCall();
            }
          }
        }
        // end computations
      }
      else // complex case
      {
        // Complex path: same dimension rules and column-major mapping as the real path, using the
        // C or Z routines.
        var mA = (ComplexMatrix)A;
        var mX = (ComplexMatrix)X;
        var mY = (ComplexMatrix)Y;

        CheckDimensions(ctx, (tranA ? mA.dim1 : mA.dim2) == mX.numel);
        CheckDimensions(ctx, (tranA ? mA.dim2 : mA.dim1) == mY.numel);
        
        // Computations:
        using (var cmd = ctx.engine.CreateCommand())
        {
          using (var pA = ctx.engine.PinObject(mA, ctx.target, ReadWriteModes.Read))
          using (var pX = ctx.engine.PinObject(mX, ctx.target, ReadWriteModes.Read))
          using (var pY = ctx.engine.PinObject(mY, ctx.target, ToComplex(zBeta) == new Complex(0.0, 0.0) ? ReadWriteModes.Write : ReadWriteModes.ReadWrite))
          {
            cmd.Add(pA);
            cmd.Add(pX);
            cmd.Add(pY);

            ctx.Select();
            ctx.SetStream(BLAS.GetStream(cmd));

            // The complex scaling factors are narrowed to float parts for the single-precision C
            // routine.
            if (ctx.isSinglePrecision)
            {
              cuFloatComplex fAlpha = ToFloatComplex(zAlpha);
              cuFloatComplex fBeta = ToFloatComplex(zBeta);

              cmd.BeginLibCall("cuBLAS", "cublasCgemv_v2");
              CheckError(CudaBlas.cublasCgemv_v2(ctx.blas.CublasHandle, tranA ? Operation.NonTranspose : Operation.Transpose, mA.dim2, mA.dim1, ref fAlpha, GetCUDAPointer(pA),
                mA.dim2, GetCUDAPointer(pX), 1, ref fBeta, GetCUDAPointer(pY), 1));
              cmd.EndLibCall();
            }
            else
            {
              cmd.BeginLibCall("cuBLAS", "cublasZgemv_v2");
              CheckError(CudaBlas.cublasZgemv_v2(ctx.blas.CublasHandle, tranA ? Operation.NonTranspose : Operation.Transpose, mA.dim2, mA.dim1, ref zAlpha, GetCUDAPointer(pA),
                mA.dim2, GetCUDAPointer(pX), 1, ref zBeta, GetCUDAPointer(pY), 1));
              cmd.EndLibCall();
            }
          }
        }
        // end computations
      }

      // Nothing is returned; the caller reads the result from the Y argument it passed in.
      return QValue.Empty;
    }
  }
}
