using System;

using GASS.CUDA.Types;

using Quasar.Computations.Math;

namespace Quasar.Computations.Runtime
{
  public static partial class BLAS
  {
    /// <summary>
    /// Builds the pointer array that the batched cuBLAS functions take: entry i is the device
    /// address of slice i, basePtr + i * strideBytes (e.g. the N x N slices of an N x N x count
    /// cube). The result is a 1 x count host matrix of 64-bit integers, pinned to the device by the
    /// caller before the call.
    /// </summary>
    private static Matrix CreateStridedPointerArray(BLASContext ctx, int count, CUdeviceptr basePtr, long strideBytes)
    {
      if (count < 0)
        ThrowArgumentException(ctx, "invalid number of matrices in the batch ({0})!", count);
      long[] pointers = new long[count];
      long address = (long)basePtr;
      for (int i = 0; i < count; i++)
        pointers[i] = address + i * strideBytes;
      return new Matrix(pointers, 1, count);
    }
  }
}
