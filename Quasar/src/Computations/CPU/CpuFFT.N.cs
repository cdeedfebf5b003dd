using System;
using System.Runtime.InteropServices;
using Quasar.Computations.Math;

namespace Quasar.Computations.CPU
{
    sealed partial class CpuFFT
    {
        /// <summary>
        /// Complex DFT of x along the consecutive dimensions dim1..dim2 (0-based), into y of the
        /// same size. The data is row-major (last dimension fastest), so the transformed
        /// dimensions form, for each index of the leading dimensions, one block of howmany =
        /// prod(dims after dim2) interleaved transforms with stride howmany. The inverse is
        /// normalized by the number of transformed points.
        /// </summary>
        internal void fftn(ComplexMatrix x, ref ComplexMatrix y, int dim1, int dim2, fftw_direction dir)
        {
            ComplexMatrix.CheckCompatibleDimensions(x, y);
            int[] dims = x.dims;
            int rank = dim2 - dim1 + 1;
            int[] n = new int[rank];
            Array.Copy(dims, dim1, n, 0, rank);
            int outer = 1, inner = 1, points = 1;
            for (int i = 0; i < dim1; i++) outer *= dims[i];
            for (int i = dim2 + 1; i < dims.Length; i++) inner *= dims[i];
            for (int i = 0; i < rank; i++) points *= n[i];

            bool single = x.is_singleprec_cplx_mtx;
            long blockBytes = (long)points * inner * (single ? 8 : 16);
            GCHandle rawX = GCHandle.Alloc(x.raw, GCHandleType.Pinned);
            GCHandle rawY = GCHandle.Alloc(y.raw, GCHandleType.Pinned);
            try
            {
                for (int o = 0; o < outer; o++)
                {
                    IntPtr src = new IntPtr(rawX.AddrOfPinnedObject().ToInt64() + o * blockBytes);
                    IntPtr dst = new IntPtr(rawY.AddrOfPinnedObject().ToInt64() + o * blockBytes);
                    IntPtr plan;
                    lock (SyncRoot)
                    {
                        this.setup_threads(new int[] { points, inner, 1 });
                        if (single)
                            plan = fftwf.many_dft(rank, n, inner, src, IntPtr.Zero, inner, 1, dst, IntPtr.Zero, inner, 1, dir, flags);
                        else
                            plan = fftw.many_dft(rank, n, inner, src, IntPtr.Zero, inner, 1, dst, IntPtr.Zero, inner, 1, dir, flags);
                    }
                    if (single)
                    {
                        fftwf.execute(plan);
                        fftwf.destroy_plan(plan);
                    }
                    else
                    {
                        fftw.execute(plan);
                        fftw.destroy_plan(plan);
                    }
                }
            }
            finally
            {
                rawX.Free();
                rawY.Free();
            }

            if (dir == fftw_direction.Backward) // normalize y
                y = y * new Complex(1.0 / points);
        }
    }
}
