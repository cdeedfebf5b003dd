/*
 * Wraps the native FFTW library (fftw for double and fftwf for single precision) to compute 1-, 2-
 * and 3-dimensional discrete Fourier transforms of ComplexMatrix and Matrix data. Each transform
 * pins the managed input and output arrays, builds an FFTW plan under a lock shared by all
 * instances, executes and destroys the plan, then unpins the arrays. Complex transforms write
 * straight into y and scale backward results. Real-to-complex transforms fill a packed half
 * spectrum in a scratch matrix, and a generic conjugate-symmetry helper called by reflection
 * expands it to the full spectrum. Complex-to-real inverses first pack the lower half of each
 * spectrum into scratch. setup_threads runs inside the lock before every plan, and Dispose
 * releases the FFTW thread state it set up.
 */
using Quasar.Computations.Runtime.Dynamic;
using System;
using System.Linq;
using Quasar.Computations.Math;
using Quasar.TypeSystem;
using System.Runtime.InteropServices;


namespace Quasar.Computations.CPU
{
    sealed partial class CpuFFT : IDisposable
    {
        /// <summary>
        /// Static, so planning is serialized across every instance. FFTW's planner is not
        /// thread-safe, while executing an existing plan is, and the execute calls below stay
        /// outside this lock.
        /// </summary>
        private static Object SyncRoot = new object();
        /// <summary>
        /// Set after the first setup_threads call even when init_threads threw. Dispose cleans up
        /// only when this is true.
        /// </summary>
        private bool initialized = false;
        private bool isDisposed = false;
        /// <summary>
        /// Estimate picks a plan heuristically without trial runs, so planning does not overwrite
        /// the arrays. This matters because every plan is built directly on the caller's pinned
        /// data.
        /// </summary>
        private fftw_flags flags = fftw_flags.Estimate;
        /// <summary>
        /// Thread count used for large transforms; smaller ones plan with a single thread.
        /// </summary>
        private int nThreads = Environment.ProcessorCount;

        /// <summary>
        /// Nothing is prepared here; FFTW thread support is initialized lazily by the first
        /// transform.
        /// </summary>
        public CpuFFT()
        {
        }

        /// <summary>
        /// Prepares FFTW threading for the next plan, and every caller holds SyncRoot while calling
        /// it. On Unix and macOS both switches fall through without a call, so FFTW threading is
        /// left untouched there.
        /// </summary>
        private void setup_threads(int[] dims)
        {
            if (!initialized)
            {
                switch (RuntimeSystem.Platform)
                {
                    case RuntimeSystem.Platforms.Unix:
                    case RuntimeSystem.Platforms.MacOS:
                        break;
                    default:
                        {
                            try
                            {
                                // Precision here follows the global CpuMgr.ScalarType.
                                if (CpuMgr.ScalarType == ScalarTypes.Single)
                                    fftwf.init_threads();
                                else
                                    fftw.init_threads();
                            }
                            catch (Exception ex)
                            {
                                // A failure is only reported. initialized is still set below, so
                                // init_threads is not retried on later calls.
                                CoreLibrary.StdOut.WriteLine("Error loading FFTW: {0}!", ex.Message);
                            }
                            break;
                        }
                }
                initialized = true;
            }

            // Multiplies the first three extents, so dims needs at least three entries. Example:
            // 100x100x1 gives 10000, which is not above 16384, so one thread is used; 200x200x1
            // gives 40000 and uses nThreads.
            int size = dims[0] * dims[1] * dims[2];
            bool useMultiThreading = size > 128 * 128;

            // Runs on every call, because the thread count is a planner setting and can differ
            // between transforms of different sizes.
            switch (RuntimeSystem.Platform)
            {
                case RuntimeSystem.Platforms.Unix:
                case RuntimeSystem.Platforms.MacOS:
                    break;
                default:
                    {
                        if (CpuMgr.ScalarType == ScalarTypes.Single)
                            fftwf.plan_with_nthreads(useMultiThreading ? nThreads : 1);
                        else
                            fftw.plan_with_nthreads(useMultiThreading ? nThreads : 1);
                        break;
                    }
            }
        }

        /// <summary>
        /// Complex-to-complex transform along the last dimension only, with one 1-D transform per
        /// line. Backward results are divided by the line length, and that scaling reassigns y,
        /// hence ref.
        /// </summary>
        internal void fft1(ComplexMatrix x, ref ComplexMatrix y, fftw_direction dir)
        {
            ComplexMatrix.CheckCompatibleDimensions(x, y);
            IntPtr plan;
            // Pinned so the GC cannot move the arrays while FFTW holds their raw addresses; both
            // handles are freed after execution.
            GCHandle rawX = GCHandle.Alloc(x.raw, GCHandleType.Pinned);
            GCHandle rawY = GCHandle.Alloc(y.raw, GCHandleType.Pinned);
            lock (SyncRoot)
            {
                this.setup_threads(x.dims);
                if (x.is_singleprec_cplx_mtx) // single precision
                {
                    // A vector is one transform of dim1*dim2 points. A 2-D matrix is dim1 rows of
                    // dim2 contiguous points (stride 1, distance dim2). With three or more
                    // dimensions, dim1*dim2 lines of dim3 points are transformed.
                    if (x.numdims == 1)
                        plan = fftwf.dft(1, new int[] { x.dim1 * x.dim2 }, rawX.AddrOfPinnedObject(), rawY.AddrOfPinnedObject(), dir, flags);
                    else if (x.numdims == 2)
                        plan = fftwf.many_dft(1, new int[] { x.dim2 }, x.dim1, rawX.AddrOfPinnedObject(), IntPtr.Zero, 1, x.dim2, rawY.AddrOfPinnedObject(), IntPtr.Zero, 1, x.dim2, dir, flags);
                    else
                        plan = fftwf.many_dft(1, new int[] { x.dim3 }, x.dim1 * x.dim2, rawX.AddrOfPinnedObject(), IntPtr.Zero, 1, x.dim3, rawY.AddrOfPinnedObject(), IntPtr.Zero, 1, x.dim3, dir, flags);
                }
                else // double precision
                {
                    if (x.numdims == 1)
                        plan = fftw.dft(1, new int[] { x.dim1 * x.dim2 }, rawX.AddrOfPinnedObject(), rawY.AddrOfPinnedObject(), dir, flags);
                    else if (x.numdims == 2)
                        plan = fftw.many_dft(1, new int[] { x.dim2 }, x.dim1, rawX.AddrOfPinnedObject(), IntPtr.Zero, 1, x.dim2, rawY.AddrOfPinnedObject(), IntPtr.Zero, 1, x.dim2, dir, flags);
                    else
                        plan = fftw.many_dft(1, new int[] { x.dim3 }, x.dim1 * x.dim2, rawX.AddrOfPinnedObject(), IntPtr.Zero, 1, x.dim3, rawY.AddrOfPinnedObject(), IntPtr.Zero, 1, x.dim3, dir, flags);
                }
            }

            // The plan is executed once outside the lock and destroyed immediately after.
            if (x.is_singleprec_cplx_mtx) // single precision
            {
                fftwf.execute(plan);
                fftwf.destroy_plan(plan);
            }
            else // double precision
            {
                fftw.execute(plan);
                fftw.destroy_plan(plan);
            }

            rawX.Free();
            rawY.Free();

            // FFTW's backward transform is unnormalized, so y is divided by the length of each
            // transformed line. Example: a 4x8 matrix is scaled by 1/8 and a 2x3x5 array by 1/5,
            // while a vector uses dim1*dim2, the same length its plan was built with.
            if (dir == fftw_direction.Backward) // normalize y
                y = y * (y.numdims == 1 ? 1.0 / (y.dim1 * y.dim2) : (y.numdims < 3 ? 1.0 / y.dim2 : 1.0 / y.dim3));
        }

        /// <summary>
        /// Complex 2-D transform over the first two dimensions, performed once per slice of the
        /// third.
        /// </summary>
        internal void fft2(ComplexMatrix x, ref ComplexMatrix y, fftw_direction dir)
        {
            ComplexMatrix.CheckCompatibleDimensions(x, y);
            IntPtr plan;
            GCHandle rawX = GCHandle.Alloc(x.raw, GCHandleType.Pinned);
            GCHandle rawY = GCHandle.Alloc(y.raw, GCHandleType.Pinned);
            lock (SyncRoot)
            {
                this.setup_threads(x.dims);
                if (x.is_singleprec_cplx_mtx) // single precision
                {
                    // With three or more dimensions, dim3 transforms of dim1 x dim2 are
                    // interleaved with stride dim3 and distance 1, because the last index varies
                    // fastest. Example: for 4x5x3, transform k reads elements k, k+3, k+6 and so
                    // on.
                    if (x.numdims < 3)
                        plan = fftwf.dft(2, new int[] { x.dim1, x.dim2 }, rawX.AddrOfPinnedObject(), rawY.AddrOfPinnedObject(), dir, flags);
                    else
                        plan = fftwf.many_dft(2, new int[] { x.dim1, x.dim2 }, x.dim3, rawX.AddrOfPinnedObject(), IntPtr.Zero, x.dim3, 1, rawY.AddrOfPinnedObject(), IntPtr.Zero, x.dim3, 1, dir, flags);
                }
                else // double precision
                {
                    if (x.numdims < 3)
                        plan = fftw.dft(2, new int[] { x.dim1, x.dim2 }, rawX.AddrOfPinnedObject(), rawY.AddrOfPinnedObject(), dir, flags);
                    else
                        plan = fftw.many_dft(2, new int[] { x.dim1, x.dim2 }, x.dim3, rawX.AddrOfPinnedObject(), IntPtr.Zero, x.dim3, 1, rawY.AddrOfPinnedObject(), IntPtr.Zero, x.dim3, 1, dir, flags);
                }
            }

            if (x.is_singleprec_cplx_mtx) // single precision
            {
                fftwf.execute(plan);
                fftwf.destroy_plan(plan);
            }
            else // double precision
            {
                fftw.execute(plan);
                fftw.destroy_plan(plan);
            }

            rawX.Free();
            rawY.Free();

            // Divides by dim1*dim2, the number of points in each 2-D transform, whatever dim3 is.
            if (dir == fftw_direction.Backward) // normalize y
                y = y * (1.0 / (y.dim1 * y.dim2));
        }

        /// <summary>
        /// One full 3-D complex transform; backward output is divided by dim1*dim2*dim3.
        /// </summary>
        internal void fft3(ComplexMatrix x, ref ComplexMatrix y, fftw_direction dir)
        {
            ComplexMatrix.CheckCompatibleDimensions(x, y);
            IntPtr plan;
            GCHandle rawX = GCHandle.Alloc(x.raw, GCHandleType.Pinned);
            GCHandle rawY = GCHandle.Alloc(y.raw, GCHandleType.Pinned);
            lock (SyncRoot)
            {
                this.setup_threads(x.dims);
                if (x.is_singleprec_cplx_mtx) // single precision
                {
                    plan = fftwf.dft(3, new int[] { x.dim1, x.dim2, x.dim3 }, rawX.AddrOfPinnedObject(), rawY.AddrOfPinnedObject(), dir, flags);
                }
                else // double precision
                {
                    plan = fftw.dft(3, new int[] { x.dim1, x.dim2, x.dim3 }, rawX.AddrOfPinnedObject(), rawY.AddrOfPinnedObject(), dir, flags);
                }
            }

            if (x.is_singleprec_cplx_mtx) // single precision
            {
                fftwf.execute(plan);
                fftwf.destroy_plan(plan);
            }
            else // double precision
            {
                fftw.execute(plan);
                fftw.destroy_plan(plan);
            }

            rawX.Free();
            rawY.Free();

            if (dir == fftw_direction.Backward) // normalize y
                y = y * new Complex((1.0 / (y.dim1 * y.dim2 * y.dim3)));
        }

        /// <summary>
        /// Real-to-complex transform along the last dimension that returns the full complex
        /// spectrum in y. The data is folded into dim1 lines of length dim2, FFTW writes a packed
        /// half spectrum into z, and GenericConjugateSymmetry1D expands it.
        /// </summary>
        internal void fft1(Matrix x, ComplexMatrix y)
        {
            ComplexMatrix.CheckCompatibleDimensions(y, x);

            IntPtr plan;
            int dim2;
            int dim1;

            // Folding rules: a vector becomes 1 x numel, a 2-D matrix stays dim1 x dim2, and 3-D
            // becomes (dim1*dim2) x dim3. Higher ranks use numel divided by the last extent as the
            // number of lines, each of the last extent. Example: 2x3x4x5 folds to 24 lines of 5.
            switch (x.numdims)
            {
                case 1:
                    dim1 = 1;
                    dim2 = Math.Math2.LongToInt(x.numel);
                    break;
                case 2:
                    dim1 = x.dim1;
                    dim2 = x.dim2;
                    break;
                case 3:
                    dim1 = x.dim1 * x.dim2;
                    dim2 = x.dim3;
                    break;
                default:
                    dim1 = Math.Math2.LongToInt(x.numel / x.dims[x.numdims - 1]);
                    dim2 = x.dims[x.numdims - 1];
                    break;
            }

            // z is allocated dim1 x dim2, but FFTW writes lines of only dim2/2+1 values back to
            // back, so just the first dim1*(dim2/2+1) elements hold output.
            ComplexMatrix z = new ComplexMatrix(y.elemType, new int[2] { dim1, dim2 });

            GCHandle rawX = GCHandle.Alloc(x.raw, GCHandleType.Pinned);
            GCHandle rawZ = GCHandle.Alloc(z.raw, GCHandleType.Pinned);
            lock (SyncRoot)
            {
                this.setup_threads(x.dims);
                if (x.elemTypeId == MatrixElemTypeId.Single) // single precision
                {
                    // A single line is one plain r2c transform. Otherwise there are dim1 lines of
                    // dim2 inputs each, at distance dim2 in x and dim2/2+1 in z.
                    if (dim1 == 1)
                        plan = fftwf.dft_r2c(1, new int[] { dim2 }, rawX.AddrOfPinnedObject(), rawZ.AddrOfPinnedObject(), flags);
                    else
                        plan = fftwf.many_dft_r2c(1, new int[] { dim2 }, dim1, rawX.AddrOfPinnedObject(), IntPtr.Zero, 1, dim2, rawZ.AddrOfPinnedObject(), IntPtr.Zero, 1, dim2 / 2 + 1, flags);
                }
                else // double precision
                {
                    if (dim1 == 1)
                        plan = fftw.dft_r2c(1, new int[] { dim2 }, rawX.AddrOfPinnedObject(), rawZ.AddrOfPinnedObject(), flags);
                    else
                        plan = fftw.many_dft_r2c(1, new int[] { dim2 }, dim1, rawX.AddrOfPinnedObject(), IntPtr.Zero, 1, dim2, rawZ.AddrOfPinnedObject(), IntPtr.Zero, 1, dim2 / 2 + 1, flags);
                }
            }

            // Uses the same precision test as planning, so the plan goes back to the library that
            // built it.
            if (x.elemTypeId == MatrixElemTypeId.Single) // single precision
            {
                fftwf.execute(plan);
                fftwf.destroy_plan(plan);
            }
            else // double precision
            {
                fftw.execute(plan);
                fftw.destroy_plan(plan);
            }

            rawX.Free();
            rawZ.Free();

            // The calculator object for the element type supplies Conjugate. The generic helper is
            // instantiated with y's element type and the calculator's type, and it receives dim2
            // as w and dim1 as h.
            object complex = GenericTypes.GetComplex(x.elemTypeId);
            FastInvokeHandler invoker = FastMethodInvoker.InstantiateStaticGenericMethod(GetType(), "GenericConjugateSymmetry1D", new Type[] { y.elemType, complex.GetType() });
            invoker(null, new object[] { complex, z.raw, y.raw, dim2, dim1 });
        }

        /// <summary>
        /// Expands h packed half spectra of w/2+1 values each in z into h full rows of w values in
        /// y. It uses the Hermitian symmetry of a real signal's spectrum, X[k] = conj(X[w-k]).
        /// </summary>
        [MethodUsedByReflection]
        public static void GenericConjugateSymmetry1D<R, T>(T calculator, R[] z, R[] y, int w, int h)
            where R : struct
            where T : IComplexCalculator<R>
        {
            for (int i1 = 0; i1 < h; i1++)
            {
                // The first w/2+1 values of each row are copied unchanged.
                Array.Copy(z, i1 * (w / 2 + 1), y, i1 * w, w / 2 + 1);
                // Example w=8: entries 0..4 are copied and entries 5, 6, 7 are conj of 3, 2, 1.
                // With w=7, entries 0..3 are copied and entries 4, 5, 6 come from 3, 2, 1.
                for (int i2 = w / 2 + 1; i2 < w; i2++)
                {
                    y[i1 * w + i2] = calculator.Conjugate(z[i1 * (w / 2 + 1) + (w - i2)]);
                }
            }
        }

        /// <summary>
        /// Real-to-complex 2-D transform over the first two dimensions, one per slice of the third.
        /// GenericConjugateSymmetry2D expands the result to the full spectrum in y, and the packed
        /// z halves only the second dimension.
        /// </summary>
        internal void fft2(Matrix x, ComplexMatrix y)
        {
            ComplexMatrix.CheckCompatibleDimensions(y, x);

            IntPtr plan;
            ComplexMatrix z = new ComplexMatrix(y.elemType, new int[] { x.dim1 * (x.dim2 / 2 + 1) * x.dim3 });

            GCHandle rawX = GCHandle.Alloc(x.raw, GCHandleType.Pinned);
            GCHandle rawZ = GCHandle.Alloc(z.raw, GCHandleType.Pinned);
            lock (SyncRoot)
            {
                this.setup_threads(x.dims);
                if (x.elemTypeId == MatrixElemTypeId.Single) // single precision
                {
                    // For three or more dimensions the dim3 slices are interleaved with stride
                    // dim3 and distance 1. Packed element (i1, j, k) therefore lands at
                    // (i1*(dim2/2+1)+j)*dim3+k, the layout GenericConjugateSymmetry2D reads.
                    if (x.numdims < 3)
                        plan = fftwf.dft_r2c(2, new int[] { x.dim1, x.dim2 }, rawX.AddrOfPinnedObject(), rawZ.AddrOfPinnedObject(), flags);
                    else
                        plan = fftwf.many_dft_r2c(2, new int[] { x.dim1, x.dim2 }, x.dim3, rawX.AddrOfPinnedObject(), IntPtr.Zero, x.dim3, 1, rawZ.AddrOfPinnedObject(), IntPtr.Zero, x.dim3, 1, flags);
                }
                else // double precision
                {
                    if (x.numdims < 3)
                        plan = fftw.dft_r2c(2, new int[] { x.dim1, x.dim2 }, rawX.AddrOfPinnedObject(), rawZ.AddrOfPinnedObject(), flags);
                    else
                        plan = fftw.many_dft_r2c(2, new int[] { x.dim1, x.dim2 }, x.dim3, rawX.AddrOfPinnedObject(), IntPtr.Zero, x.dim3, 1, rawZ.AddrOfPinnedObject(), IntPtr.Zero, x.dim3, 1, flags);
                }
            }
            if (x.elemTypeId == MatrixElemTypeId.Single) // single precision
            {
                fftwf.execute(plan);
                fftwf.destroy_plan(plan);
            }
            else // double precision
            {
                fftw.execute(plan);
                fftw.destroy_plan(plan);
            }

            rawX.Free();
            rawZ.Free();

            object complex = GenericTypes.GetComplex(x.elemTypeId);
            FastInvokeHandler invoker = FastMethodInvoker.InstantiateStaticGenericMethod(GetType(), "GenericConjugateSymmetry2D", new Type[] { y.elemType, complex.GetType() });
            invoker(null, new object[] { complex, z.raw, y.raw, x.dim1, x.dim2, x.dim3 });
        }

        /// <summary>
        /// Rebuilds the full dim1 x dim2 x dim3 spectrum from the packed one, whose second
        /// dimension holds only dim2/2+1 entries. Within each slice i3 it uses X[k1,k2] =
        /// conj(X[-k1 mod dim1, -k2 mod dim2]).
        /// </summary>
        [MethodUsedByReflection]
        public static void GenericConjugateSymmetry2D<R, T>(T calculator, R[] z, R[] y, int dim1, int dim2, int dim3)
            where R : struct
            where T : IComplexCalculator<R>
        {
            for (int i1 = 0; i1 < dim1; i1++)
            {
                // Copies the stored columns 0..dim2/2 of row i1 for all slices in one block,
                // because they are contiguous in both arrays.
                Array.Copy(z, i1 * (dim2 / 2 + 1) * dim3, y, i1 * dim2 * dim3, (dim2 / 2 + 1) * dim3);
                for (int i2 = dim2 / 2 + 1; i2 < dim2; i2++)
                {
                    for (int i3 = 0; i3 < dim3; i3++)
                    {
                        // The expression i1>0 ? dim1-i1 : 0 is -i1 mod dim1. Example with dim1=4
                        // and dim2=6: y at row 1, column 4 takes conj of packed row 3, column 2,
                        // and row 0 mirrors itself.
                        y[(i1 * dim2 + i2) * dim3 + i3] = calculator.Conjugate(z[(i1 > 0 ? dim1 - i1 : 0) * (dim2 / 2 + 1) * dim3 + (dim2 - i2) * dim3 + i3]);
                    }
                }
            }
        }

        /// <summary>
        /// Full 3-D real-to-complex transform. FFTW halves the last dimension to dim3/2+1, and
        /// GenericConjugateSymmetry3D restores it.
        /// </summary>
        internal void fft3(Matrix x, ComplexMatrix y)
        {
            ComplexMatrix.CheckCompatibleDimensions(y, x);

            IntPtr plan;
            ComplexMatrix z = new ComplexMatrix(y.elemType, new int[] { x.dim1 * x.dim2 * (x.dim3 / 2 + 1) });

            GCHandle rawX = GCHandle.Alloc(x.raw, GCHandleType.Pinned);
            GCHandle rawZ = GCHandle.Alloc(z.raw, GCHandleType.Pinned);
            lock (SyncRoot)
            {
                this.setup_threads(x.dims);
                if (x.elemTypeId == MatrixElemTypeId.Single) // single precision
                {
                    plan = fftwf.dft_r2c(3, new int[] { x.dim1, x.dim2, x.dim3 }, rawX.AddrOfPinnedObject(), rawZ.AddrOfPinnedObject(), flags);
                }
                else // double precision
                {
                    plan = fftw.dft_r2c(3, new int[] { x.dim1, x.dim2, x.dim3 }, rawX.AddrOfPinnedObject(), rawZ.AddrOfPinnedObject(), flags);
                }
            }
            if (x.elemTypeId == MatrixElemTypeId.Single) // single precision
            {
                fftwf.execute(plan);
                fftwf.destroy_plan(plan);
            }
            else // double precision
            {
                fftw.execute(plan);
                fftw.destroy_plan(plan);
            }

            rawX.Free();
            rawZ.Free();

            object complex = GenericTypes.GetComplex(x.elemTypeId);
            FastInvokeHandler invoker = FastMethodInvoker.InstantiateStaticGenericMethod(GetType(), "GenericConjugateSymmetry3D", new Type[] { y.elemType, complex.GetType() });
            invoker(null, new object[] { complex, z.raw, y.raw, x.dim1, x.dim2, x.dim3 });
        }

        /// <summary>
        /// Expands the packed dim1 x dim2 x (dim3/2+1) spectrum to dim1 x dim2 x dim3 using
        /// X[k1,k2,k3] = conj(X[-k1,-k2,-k3]), with each index taken modulo its extent.
        /// </summary>
        [MethodUsedByReflection]
        public static void GenericConjugateSymmetry3D<R, T>(T calculator, R[] z, R[] y, int dim1, int dim2, int dim3)
            where R : struct
            where T : IComplexCalculator<R>
        {
            for (int i1 = 0; i1 < dim1; i1++)
            {
                for (int i2 = 0; i2 < dim2; i2++)
                {
                    int zindex = (i1 * dim2 + i2) * (dim3 / 2 + 1);
                    int yindex = (i1 * dim2 + i2) * dim3;
                    // Entries 0..dim3/2 of each line are copied directly.
                    Array.Copy(z, zindex, y, yindex, dim3 / 2 + 1);
                    // These are the mirror line indices for the remaining entries, and zindex is
                    // reused to point at the packed mirror line. Example 2x3x4: line (1,1) mirrors
                    // (1,2), and its entry 3 is conj of that line's entry 1.
                    int i1c = i1 > 0 ? dim1 - i1 : 0;
                    int i2c = i2 > 0 ? dim2 - i2 : 0;
                    zindex = (i1c * dim2 + i2c) * (dim3 / 2 + 1);
                    for (int i3 = dim3 / 2 + 1; i3 < dim3; i3++)
                    {
                        y[yindex + i3] = calculator.Conjugate(z[zindex + (dim3 - i3)]);
                    }
                }
            }
        }

        /// <summary>
        /// Complex-to-real inverse along the last dimension, folding the data the same way fft1
        /// does. Only the lower half of each spectrum line is used, and the rest is assumed
        /// Hermitian.
        /// </summary>
        internal void ifft1(ComplexMatrix x, ref Matrix y)
        {
            ComplexMatrix.CheckCompatibleDimensions(x, y);
            IntPtr plan;

            int dim2;
            int dim1;

            switch (x.numdims)
            {
                case 1:
                    dim1 = 1;
                    dim2 = Math.Math2.LongToInt(x.numel);
                    break;
                case 2:
                    dim1 = x.dim1;
                    dim2 = x.dim2;
                    break;
                case 3:
                    dim1 = x.dim1 * x.dim2;
                    dim2 = x.dim3;
                    break;
                default:
                    dim1 = Math.Math2.LongToInt(x.numel / x.dims[x.numdims - 1]);
                    dim2 = x.dims[x.numdims - 1];
                    break;
            }

            // Keeps the first dim2/2+1 entries of every line, packed back to back, and drops the
            // upper half of x. Working on this copy also protects x, because FFTW's
            // complex-to-real transforms may overwrite their input.
            ComplexMatrix z = new ComplexMatrix(x.elemType, new int[2] { dim1, dim2 / 2 + 1 });
            for (int i = 0; i < dim1; i++)
                Array.Copy(x.raw, i * dim2, z.raw, i * (dim2 / 2 + 1), dim2 / 2 + 1);

            GCHandle rawZ = GCHandle.Alloc(z.raw, GCHandleType.Pinned);
            GCHandle rawY = GCHandle.Alloc(y.raw, GCHandleType.Pinned);
            lock (SyncRoot)
            {
                this.setup_threads(x.dims);
                if (x.is_singleprec_cplx_mtx) // single precision
                {
                    // Packed inputs sit at distance dim2/2+1 and real outputs at distance dim2.
                    if (dim1 == 1)
                        plan = fftwf.dft_c2r(1, new int[] { dim2 }, rawZ.AddrOfPinnedObject(), rawY.AddrOfPinnedObject(), flags);
                    else
                        plan = fftwf.many_dft_c2r(1, new int[] { dim2 }, dim1, rawZ.AddrOfPinnedObject(), IntPtr.Zero, 1, dim2 / 2 + 1, rawY.AddrOfPinnedObject(), IntPtr.Zero, 1, dim2, flags);
                }
                else // double precision
                {
                    if (dim1 == 1)
                        plan = fftw.dft_c2r(1, new int[] { dim2 }, rawZ.AddrOfPinnedObject(), rawY.AddrOfPinnedObject(), flags);
                    else
                        plan = fftw.many_dft_c2r(1, new int[] { dim2 }, dim1, rawZ.AddrOfPinnedObject(), IntPtr.Zero, 1, dim2 / 2 + 1, rawY.AddrOfPinnedObject(), IntPtr.Zero, 1, dim2, flags);
                }
            }

            if (x.is_singleprec_cplx_mtx) // single precision
            {
                fftwf.execute(plan);
                fftwf.destroy_plan(plan);
            }
            else // double precision
            {
                fftw.execute(plan);
                fftw.destroy_plan(plan);
            }

            rawZ.Free();
            rawY.Free();

            // Backward transforms are unnormalized, so y is divided by the line length dim2. This
            // reassigns y, hence ref.
            y = y * (1.0 / dim2);
        }

        /// <summary>
        /// Complex-to-real 2-D inverse over the first two dimensions, per slice of the third. Only
        /// columns 0..dim2/2 of each row are used.
        /// </summary>
        internal void ifft2(ComplexMatrix x, ref Matrix y)
        {
            ComplexMatrix.CheckCompatibleDimensions(x, y);
            IntPtr plan;

            ComplexMatrix z = new ComplexMatrix(x.elemType, new int[] { x.dim1 * (x.dim2 / 2 + 1) * x.dim3 });
            // Row i1 contributes (dim2/2+1)*dim3 contiguous values, which is the packed layout the
            // interleaved c2r plan below reads.
            for (int i = 0; i < x.dim1; i++)
                Array.Copy(x.raw, i * x.dim2 * x.dim3, z.raw, i * (x.dim2 / 2 + 1) * x.dim3, (x.dim2 / 2 + 1) * x.dim3);

            GCHandle rawZ = GCHandle.Alloc(z.raw, GCHandleType.Pinned);
            GCHandle rawY = GCHandle.Alloc(y.raw, GCHandleType.Pinned);
            lock (SyncRoot)
            {
                setup_threads(x.dims);
                if (x.is_singleprec_cplx_mtx) // single precision
                {
                    if (x.numdims < 3)
                        plan = fftwf.dft_c2r(2, new int[] { x.dim1, x.dim2 }, rawZ.AddrOfPinnedObject(), rawY.AddrOfPinnedObject(), flags);
                    else
                        plan = fftwf.many_dft_c2r(2, new int[] { x.dim1, x.dim2 }, x.dim3, rawZ.AddrOfPinnedObject(), IntPtr.Zero, x.dim3, 1, rawY.AddrOfPinnedObject(), IntPtr.Zero, x.dim3, 1, flags);
                }
                else // double precision
                {
                    if (x.numdims < 3)
                        plan = fftw.dft_c2r(2, new int[] { x.dim1, x.dim2 }, rawZ.AddrOfPinnedObject(), rawY.AddrOfPinnedObject(), flags);
                    else
                        plan = fftw.many_dft_c2r(2, new int[] { x.dim1, x.dim2 }, x.dim3, rawZ.AddrOfPinnedObject(), IntPtr.Zero, x.dim3, 1, rawY.AddrOfPinnedObject(), IntPtr.Zero, x.dim3, 1, flags);
                }
            }

            if (x.is_singleprec_cplx_mtx) // single precision
            {
                fftwf.execute(plan);
                fftwf.destroy_plan(plan);
            }
            else // double precision
            {
                fftw.execute(plan);
                fftw.destroy_plan(plan);
            }
            rawZ.Free();
            rawY.Free();

            // Divides by dim1*dim2, the size of each 2-D transform.
            y = y * (1.0 / (y.dim1 * y.dim2));
        }

        /// <summary>
        /// Full 3-D complex-to-real inverse. Each (i1, i2) line keeps only entries 0..dim3/2 of the
        /// last dimension.
        /// </summary>
        internal void ifft3(ComplexMatrix x, ref Matrix y)
        {
            ComplexMatrix.CheckCompatibleDimensions(x, y);
            IntPtr plan;

            ComplexMatrix z = new ComplexMatrix(x.elemType, new int[] { x.dim1 * x.dim2 * (x.dim3 / 2 + 1) });
            for (int i1 = 0; i1 < x.dim1; i1++)
                for (int i2 = 0; i2 < x.dim2; i2++)
                {
                    int zindex = (i1 * x.dim2 + i2) * (x.dim3 / 2 + 1);
                    // Despite its name, yindex is the offset of the full line in x.
                    int yindex = (i1 * x.dim2 + i2) * x.dim3;
                    Array.Copy(x.raw, yindex, z.raw, zindex, x.dim3 / 2 + 1);
                }

            GCHandle rawZ = GCHandle.Alloc(z.raw, GCHandleType.Pinned);
            GCHandle rawY = GCHandle.Alloc(y.raw, GCHandleType.Pinned);
            lock (SyncRoot)
            {
                this.setup_threads(x.dims);
                if (x.is_singleprec_cplx_mtx) // single precision
                {
                    plan = fftwf.dft_c2r(3, new int[] { x.dim1, x.dim2, x.dim3 }, rawZ.AddrOfPinnedObject(), rawY.AddrOfPinnedObject(), flags);
                }
                else // double precision
                {
                    plan = fftw.dft_c2r(3, new int[] { x.dim1, x.dim2, x.dim3 }, rawZ.AddrOfPinnedObject(), rawY.AddrOfPinnedObject(), flags);
                }
            }

            if (x.is_singleprec_cplx_mtx) // single precision
            {
                fftwf.execute(plan);
                fftwf.destroy_plan(plan);
            }
            else // double precision
            {
                fftw.execute(plan);
                fftw.destroy_plan(plan);
            }
            rawZ.Free();
            rawY.Free();

            // Divides by the total point count dim1*dim2*dim3.
            y = y * (1.0 / (y.dim1 * y.dim2 * y.dim3));
        }

        /// <summary>
        /// Releases FFTW thread state only if setup_threads has run, and on Unix and macOS it only
        /// marks the object disposed. A second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (initialized && !isDisposed)
            {
                switch (RuntimeSystem.Platform)
                {
                    case RuntimeSystem.Platforms.Unix:
                    case RuntimeSystem.Platforms.MacOS:
                        break;
                    default:
                        {
                            if (CpuMgr.ScalarType == ScalarTypes.Single)
                                fftwf.cleanup_threads();
                            else
                                fftw.cleanup_threads();
                            break;
                        }
                }
                isDisposed = true;
            }
        }
    }
}
