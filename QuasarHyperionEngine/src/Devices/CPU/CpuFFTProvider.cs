/*
 * Runs fast Fourier transforms on CPU memory through the FFTW library in single or double
 * precision. It covers complex-to-complex, real-to-complex and complex-to-real data in one, two or
 * three dimensions. Each public transform pins its operands in a command on the pool's first CPU
 * device and configures FFTW threading. It then builds a plan under a process-wide lock and
 * executes and destroys that plan, either at once or on the command's execution stream. Real-data
 * transforms use a temporary half-spectrum buffer, which is filled from or expanded into the full
 * complex array by engine functions or, in ifft3, by slicing. Inverse results are scaled by 1/N
 * afterwards through the engine's evaluation stack, since FFTW leaves them unnormalized.
 */
using System;
using System.Linq;
using Quasar.TypeSystem;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Compiler;
using Quasar.HyperionEngine.DataFlow;
using Quasar.HyperionEngine.DataStructures;
using Quasar.HyperionEngine.MemoryResourceMgr;
using Quasar.HyperionEngine.Interfaces;
using static Quasar.Computations.CoreLibrary;

namespace Quasar.HyperionEngine.Devices.CPU
{
    /// <summary>
    /// Implements the provider interface for CPU targets. Each instance is tied to one engine and
    /// one memory pool, while the planning lock is shared by every instance.
    /// </summary>
    internal sealed class CpuFFTProvider : IFFTProvider, IDisposable
    {
       
        /// <summary>
        /// Set after the first setup_threads call, even when loading thread support threw; Dispose
        /// only cleans up when this is set.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Guards Dispose so FFTW thread cleanup runs at most once per instance.
        /// </summary>
        private bool isDisposed;
        private readonly DeviceMemoryPool devMemPool;
        private readonly ComputationEngine engine;
        /// <summary>
        /// Static so that plan creation is serialized across all instances. FFTW planning is not
        /// thread-safe while executing an existing plan is, so planning runs under this lock and
        /// execution runs outside it.
        /// </summary>
        private static object SyncRoot = new object();

        // options for FFT planning: see 
        // http://www.fftw.org/doc/Planner-Flags.html
        // possible options for flags are: 
        //  estimate | measure | exhaustive | patient

        private fftw_flags flags = fftw_flags.Estimate;
        /// <summary>
        /// Thread count handed to FFTW for problems above the size threshold in setup_threads;
        /// smaller problems plan with one thread.
        /// </summary>
        private int nThreads = Environment.ProcessorCount;



        /// <summary>
        /// Stores the engine and pool only; FFTW thread support is loaded lazily by the first
        /// transform's setup_threads call.
        /// </summary>
        public CpuFFTProvider(ComputationEngine engine, DeviceMemoryPool devMemPool)
        {
            this.devMemPool = devMemPool;
            this.engine = engine;
        }


        /// <summary>
        /// Must run inside the SyncRoot lock just before planning, because plan_with_nthreads sets
        /// FFTW global state that the next plan picks up. Reads dims[0], dims[1] and dims[2], so
        /// dims needs at least three entries.
        /// </summary>
        private void setup_threads(int[] dims)
        {
            // One-time loading of FFTW thread support per instance, for the library variant
            // matching the engine's scalar type only.
            if (!initialized)
            {
                switch (RuntimeSystem.Platform)
                {
                    // On Unix and macOS no thread support is loaded and no thread count is set,
                    // here or in the second switch below.
                    case RuntimeSystem.Platforms.Unix:
                    case RuntimeSystem.Platforms.MacOS:
                        break;

                    default:

                        try
                        {
                            // Any scalar type other than Single or Double leaves threading
                            // unloaded, though initialized is still set.
                            switch (engine.TypeEnvironment.ScalarType)
                            {
                                case ScalarTypes.Single: fftwf.init_threads();
                                    break;
                                case ScalarTypes.Double:
                                    fftw.init_threads();
                                    break;
                                default:
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A load failure is printed and swallowed; planning continues
                            // single-threaded by default.
                            StdOut.WriteLine("Error loading FFTW: {0}!", ex.Message);
                        }
                        break;
                }

                initialized = true;
            }

            bool useMultithreading = false;
            // Example: a 100x100x1 input gives 10000, not above 16384 = 128*128, so one thread;
            // 200x100x1 gives 20000 and uses nThreads.
            long dimsSum = dims[0] * dims[1] * dims[2];
            if (dimsSum > 128 * 128)    // empirically determined
                useMultithreading = true;

            switch (RuntimeSystem.Platform)
            {
                case RuntimeSystem.Platforms.Unix:
                case RuntimeSystem.Platforms.MacOS:
                    break;

                default:
                    // The thread count is set by the engine scalar type, not by the element type
                    // of the data about to be planned.
                    if (engine.TypeEnvironment.ScalarType == ScalarTypes.Single)
                    {
                        fftwf.plan_with_nthreads(useMultithreading ? nThreads : 1);
                    }
                    else if (engine.TypeEnvironment.ScalarType == ScalarTypes.Double)
                    {
                        fftw.plan_with_nthreads(useMultithreading ? nThreads : 1);
                    }
                    break;
            }

        }



        /// <summary>
        /// Resolves the host address of an operand's memory on the pool's first device. It is
        /// called only while the enclosing command pins that operand.
        /// </summary>
        private IntPtr GetPointer(IPinnableObject x)
        {
            return CpuDevice.UnifiedPointerToRaw(x.MemResource.GetRawPointer(devMemPool.id_first));
        }

        /// <summary>
        /// Scales y in place by x using the evaluation stack's multiply-assign operator on a
        /// reference to y; the value popped afterwards is disposed.
        /// </summary>
        private void InplaceMultiply(QValue y, double x)
        {
            IEvaluationStack eval = engine.EvaluationStack;
            eval.PushRef(y);
            eval.Push(x);
            eval.Process(OperatorTypes.OP_MULTIPLY_ASSIGN);
            eval.Pop().Dispose();
        }


        /// <summary>
        /// Builds a range matrix from min to max with the engine's range operator, both bounds
        /// pushed as doubles. It is used for index lists such as 0 to dim1-1 that cover a whole
        /// dimension.
        /// </summary>
        private HyMatrix Seq(int min, int max)
        {
            IEvaluationStack eval = engine.EvaluationStack;
            eval.Push((double)min);
            eval.Push((double)max);
            eval.Process(OperatorTypes.OP_DOTDOT);
            return((HyMatrix)(Matrix)eval.Pop());
        }


        /// <summary>
        /// Invokes a named engine function with args pushed as one reference array plus the
        /// argument count, and returns the single popped result.
        /// </summary>
        private QValue Call(string functionName, params QValue[] args)
        {
            IEvaluationStack eval = engine.EvaluationStack;
            eval.PushRef(args);
            eval.FunctionCall(functionName, args.Length);
            return (eval.Pop());
        }


        #region FFT implementations

        /// <summary>
        /// Runs the execute-and-destroy step. It is queued on the command's execution stream when
        /// the command is asynchronous, and runs immediately on this thread otherwise.
        /// </summary>
        private void Launch(Command cmd, Action action)
        {
            if (cmd.IsAsync)
            {
                IExecutionStream eStrm = cmd.GetExecutionStream();
                eStrm.EnqueueOperation(action);
            }
            else
            {
                action();
            }
        }
        #region 1D-FFT - complex

        #region 1D-FFT - complex - interface
        /// <summary>
        /// Complex-to-complex 1D transform from x into y in the given direction. It runs along dim2
        /// for matrices and along dim3 for higher ranks, batched over the leading dimensions.
        /// </summary>
        public void fft1(HyComplexMatrix x, HyComplexMatrix y, fftw_direction dir)
        {
            ComplexMatrix.CheckCompatibleDimensions(x, y);
            int n;

            using (Command cmd = 
                engine.CreateCommand(devMemPool.Devices.OfType<CpuDevice>().First(), 
                Pin.Get(x, devMemPool, false), Pin.Get(y, devMemPool, true)))
            {
                IntPtr plan_handle;
                IntPtr in_ptr = GetPointer(x);
                IntPtr out_ptr = GetPointer(y);

                lock (SyncRoot)
                {
                    setup_threads(x.dims);
                    if (x.is_singleprec_cplx_mtx)
                    {
                        if (x.numdims == 1)
                        {

                            // A vector holds dim1*dim2 elements whether it is a row or a column,
                            // so a single transform covers all of it.
                            plan_handle = fftwf.dft(1, new int[] { x.dim1 * x.dim2 }, in_ptr, out_ptr, dir, flags);
                        }
                        else if (x.numdims == 2)
                        {
                            // Gives dim1 transforms of length dim2. Stride 1 and distance dim2
                            // make each transform a contiguous run; a 4x8 input gives 4 runs of 8
                            // elements.
                            plan_handle = fftwf.many_dft(1, new int[] { x.dim2 }, x.dim1, in_ptr, IntPtr.Zero, 1, x.dim2, out_ptr, IntPtr.Zero, 1, x.dim2, dir, flags);
                        }
                        else
                        {
                            // x.is_singleprec_cplx_mtx && x.numdims >= 3
                            plan_handle = fftwf.many_dft(1, new int[] { x.dim3 }, x.dim1 * x.dim2, in_ptr, IntPtr.Zero, 1, x.dim3, out_ptr, IntPtr.Zero, 1, x.dim3, dir, flags);

                        }
                    }
                    else
                    {
                        // Same layout choices as the single-precision branch, using the
                        // double-precision library.
                        if (x.numdims == 1) {
                            plan_handle = fftw.dft(1, new int[] { x.dim1 * x.dim2 }, in_ptr, out_ptr, dir, flags);
                        }
                        else if (x.numdims == 2)
                        {
                            plan_handle = fftw.many_dft(1, new int[] { x.dim2 }, x.dim1, in_ptr, IntPtr.Zero, 1, x.dim2, out_ptr, IntPtr.Zero, 1, x.dim2, dir, flags);
                        }
                        else
                        {
                            // x.numdims >= 3
                            plan_handle = fftw.many_dft(1, new int[] { x.dim3 }, x.dim1 * x.dim2, in_ptr, IntPtr.Zero, 1, x.dim3, out_ptr, IntPtr.Zero, 1, x.dim3, dir, flags);
                        }
                    }
                }


                // The plan is executed once and destroyed in the same action, so no plan outlives
                // the call. The library is picked again by x's precision so it matches the one
                // that created the plan.
                Launch(cmd, delegate()
                {
                    if (x.is_singleprec_cplx_mtx)
                    {
                        fftwf.execute(plan_handle);
                        fftwf.destroy_plan(plan_handle);
                    }
                    else
                    {
                        fftw.execute(plan_handle);
                        fftw.destroy_plan(plan_handle);
                    }
                });
            }

            // FFTW's backward transform is unnormalized, so y is divided by the transform length
            // chosen the same way as the plan. For a 4x8 input n is 8, and every element is
            // multiplied by 0.125.
            if (dir == fftw_direction.Backward)
            {
                // multiply with 1/N
                if (y.numdims == 1)
                    n = y.dim1 * y.dim2;
                else if (y.numdims == 2)
                    n = y.dim2;
                else
                    n = y.dim3;

                InplaceMultiply(y, 1.0 / n);
            }
        }
        #endregion

        #endregion
        #region 2D-FFT - complex

        #region 2D-FFT - complex - interface
        /// <summary>
        /// Complex-to-complex 2D transform over dim1 x dim2, repeated for each index of dim3 when a
        /// third dimension exists.
        /// </summary>
        public void fft2(HyComplexMatrix x, HyComplexMatrix y, fftw_direction dir)
        {
            ComplexMatrix.CheckCompatibleDimensions(x, y);

            using (Command cmd = engine.CreateCommand(
                devMemPool.Devices.OfType<CpuDevice>().First(),
                Pin.Get(x, devMemPool, false), Pin.Get(y, devMemPool, true)))
            {
                IntPtr plan_handle;
                IntPtr in_ptr = GetPointer(x);
                IntPtr out_ptr = GetPointer(y);

                lock (SyncRoot)
                {
                    setup_threads(x.dims);
                    if (x.is_singleprec_cplx_mtx)
                    {
                        if (x.numdims < 3)
                        {
                            // Up to two dimensions form a single dim1 x dim2 transform.
                            plan_handle = fftwf.dft(2, new int[] { x.dim1, x.dim2 }, in_ptr, out_ptr, dir, flags);
                        }
                        else
                        {
                            // With stride dim3 and distance 1, transform k reads elements k,
                            // k+dim3, k+2*dim3 and so on. The dim3 index therefore varies fastest
                            // in memory, and the 2D planes are interleaved.
                            plan_handle = fftwf.many_dft(2, new int[] { x.dim1, x.dim2 }, x.dim3, in_ptr, IntPtr.Zero, x.dim3, 1, out_ptr, IntPtr.Zero, x.dim3, 1, dir, flags);
                        }
                    }
                    else
                    {
                        if (x.numdims < 3)
                        {
                            plan_handle = fftw.dft(2, new int[] { x.dim1, x.dim2 }, in_ptr, out_ptr, dir, flags);
                        }
                        else
                        {
                            plan_handle = fftw.many_dft(2, new int[] { x.dim1, x.dim2 }, x.dim3, in_ptr, IntPtr.Zero, x.dim3, 1, out_ptr, IntPtr.Zero, x.dim3, 1, dir, flags);
                        }   
                    }
                }

                Launch(cmd, delegate()
                {
                    if (x.is_singleprec_cplx_mtx)
                    {
                        fftwf.execute(plan_handle);
                        fftwf.destroy_plan(plan_handle);
                    }
                    else
                    {
                        fftw.execute(plan_handle);
                        fftw.destroy_plan(plan_handle);
                    }
                });
            }

            // Normalizes by the size of one 2D transform, dim1*dim2, not by dim3; a 4x8x3 input is
            // scaled by 1/32.
            if (dir == fftw_direction.Backward)
            {
                // multiply with 1/N
                InplaceMultiply(y, 1.0 / (y.dim1 * y.dim2));

            }
        }
        #endregion

        #endregion

        #region 3D-FFT - complex

        #region 3D-FFT - complex - interface
        /// <summary>
        /// Complex-to-complex 3D transform over dim1 x dim2 x dim3 as one plan, with no batching.
        /// </summary>
        public void fft3(HyComplexMatrix x, HyComplexMatrix y, fftw_direction dir)
        {
            ComplexMatrix.CheckCompatibleDimensions(x, y);

            using (Command cmd = engine.CreateCommand(
                devMemPool.Devices.OfType<CpuDevice>().First(),
                Pin.Get(x, devMemPool, false), Pin.Get(y, devMemPool, true)))
            {
                IntPtr plan_handle;
                IntPtr in_ptr = GetPointer(x);
                IntPtr out_ptr = GetPointer(y);

                lock (SyncRoot)
                {
                    setup_threads(x.dims);

                    if (x.is_singleprec_cplx_mtx)
                    {
                        plan_handle = fftwf.dft(3, new int[] { x.dim1, x.dim2, x.dim3 }, in_ptr, out_ptr, dir, flags);
                    }
                    else
                    {
                        plan_handle = fftw.dft(3, new int[] { x.dim1, x.dim2, x.dim3 }, in_ptr, out_ptr, dir, flags);
                    }
                }
                Launch(cmd, delegate()
                {
                    if (x.is_singleprec_cplx_mtx)
                    {
                        fftwf.execute(plan_handle);
                        fftwf.destroy_plan(plan_handle);
                    }
                    else
                    {
                        fftw.execute(plan_handle);
                        fftw.destroy_plan(plan_handle);
                    }
                });
            }

            // A 4x4x4 backward transform, for instance, is scaled by 1/64.
            if (dir == fftw_direction.Backward)
            {
                // multiply with 1/N
                InplaceMultiply(y, 1.0 / (y.dim1 * y.dim2 * y.dim3));
            }
        }
        #endregion

        #endregion

        #region 1D-FFT - real to complex

        #region 1D-FFT - real to complex - interface
        /// <summary>
        /// Real-to-complex 1D transform along the last dimension, batched over the others. FFTW
        /// produces only the non-redundant half spectrum, which is expanded into y afterwards.
        /// </summary>
        public void fft1(HyMatrix x, HyComplexMatrix y)
        {
            ComplexMatrix.CheckCompatibleDimensions(y, x);
            int len, count;

            // For the default case, dims 2x3x4x5 give len 5 and count 120/5 = 24.
            switch (x.numdims)
            {
                case 1:
                    count = 1;
                    len = Math2.LongToInt(x.numel);
                    break;
                case 2:
                    count = x.dim1;
                    len = x.dim2;
                    break;
                case 3:
                    count = x.dim1 * x.dim2;
                    len = x.dim3;
                    break;
                default:
                    // len = last dimension, rest = count
                    count = Math2.LongToInt(x.numel / x.dims[x.numdims - 1]);
                    len = x.dims[x.numdims - 1];
                    break;
            }

            
            // Receives the half spectra. Each transform writes len/2+1 bins packed back to back,
            // so for len 8 and count 3 only the first 15 elements are filled.
            var tmpConj = new HyComplexMatrix(engine, null, new int[] { count, len });
            tmpConj.AcquireDeviceResources(devMemPool);

            using (Command cmd = engine.CreateCommand(
                devMemPool.Devices.OfType<CpuDevice>().First(),
                Pin.Get(x, devMemPool, false), Pin.Get(tmpConj, devMemPool, true)))
            {
                IntPtr plan_handle;
                IntPtr in_ptr = GetPointer(x);
                IntPtr out_ptr = GetPointer(tmpConj);

                lock (SyncRoot)
                {
                    setup_threads(x.dims);

                    // Precision comes from x's element type here, whereas complex inputs use
                    // is_singleprec_cplx_mtx.
                    if (x.elemTypeId == MatrixElemTypeId.Single)
                    {
                        if (count == 1)
                        {
                            // For real input, bin len-k is the conjugate of bin k. With len 8,
                            // bins 0 to 4 are computed, and bins 5 to 7 follow from bins 3 to 1.
                            plan_handle = fftwf.dft_r2c(1, new int[] { len }, in_ptr, out_ptr, flags);
                        }
                        else
                        {
                            // Input rows are contiguous runs of len values; output rows are packed
                            // with distance len/2+1, the half-spectrum length.
                            plan_handle = fftwf.many_dft_r2c(1, new int[] { len }, count, in_ptr, IntPtr.Zero, 1, len, out_ptr, IntPtr.Zero, 1, len / 2 + 1, flags);
                        }
                    }
                    else
                    {
                        if (count == 1)
                        {
                            plan_handle = fftw.dft_r2c(1, new int[] { len }, in_ptr, out_ptr, flags);
                        }
                        else
                        {
                            plan_handle = fftw.many_dft_r2c(1, new int[] { len }, count, in_ptr, IntPtr.Zero, 1, len, out_ptr, IntPtr.Zero, 1, len / 2 + 1, flags);
                        }
                    }
                }

                Launch(cmd, delegate()
                {
                    if (x.elemTypeId == MatrixElemTypeId.Single)
                    {
                        fftwf.execute(plan_handle);
                        fftwf.destroy_plan(plan_handle);
                    }
                    else
                    {
                        fftw.execute(plan_handle);
                        fftw.destroy_plan(plan_handle);
                    }
                });
            }

            // interpolate symmetric parts
            // y(twin) = y(u)*
            Call("fft1d_conjsymmetry", y, tmpConj, len, count);
            // Released only after the expansion call has read the half spectra.
            tmpConj.Release();
        }
        #endregion
        #endregion

        #region 2D-FFT - real to complex
        #region 2D-FFT - real to complex - interface
        /// <summary>
        /// Real-to-complex 2D transform over dim1 x dim2, per plane of dim3 when present. FFTW
        /// shrinks the last transformed dimension to dim2/2+1 columns, which are expanded into y
        /// afterwards.
        /// </summary>
        public void fft2(HyMatrix x, HyComplexMatrix y)
        {
            ComplexMatrix.CheckCompatibleDimensions(y, x);
    
            // Half-spectrum buffer shaped dim1 x (dim2/2+1) x dim3; a 4x6x2 input gives 4x4x2.
            var tmpConj = new HyComplexMatrix(engine, null, new int[] { x.dim1, x.dim2 / 2 + 1, x.dim3 });
            tmpConj.AcquireDeviceResources(devMemPool);

            using (Command cmd = engine.CreateCommand(
                devMemPool.Devices.OfType<CpuDevice>().First(),
                Pin.Get(x, devMemPool, false), Pin.Get(tmpConj, devMemPool, true)))
            {
                IntPtr plan_handle;
                IntPtr in_ptr = GetPointer(x);
                IntPtr out_ptr = GetPointer(tmpConj);

                lock (SyncRoot)
                {
                    setup_threads(x.dims);
                    
                    if (x.elemTypeId == MatrixElemTypeId.Single)
                    {
                        if (x.numdims < 3)
                        {
                            plan_handle = fftwf.dft_r2c(2, new int[] { x.dim1, x.dim2 }, in_ptr, out_ptr, flags);
                        }
                        else
                        {
                            // replicate in 3rd dimension to get 3D transform
                            plan_handle = fftwf.many_dft_r2c(2, new int[] { x.dim1, x.dim2 }, x.dim3, in_ptr, IntPtr.Zero, x.dim3, 1, out_ptr, IntPtr.Zero, x.dim3, 1, flags);
                        }
                    }
                    else
                    {
                        if (x.numdims < 3)
                        {
                            plan_handle = fftw.dft_r2c(2, new int[] { x.dim1, x.dim2 }, in_ptr, out_ptr, flags);
                        }
                        else
                        {
                            // replicate in 3rd dimension to get 3D transform
                            plan_handle = fftw.many_dft_r2c(2, new int[] { x.dim1, x.dim2 }, x.dim3, in_ptr, IntPtr.Zero, x.dim3, 1, out_ptr, IntPtr.Zero, x.dim3, 1, flags);
                        }
                    }

                }

                Launch(cmd, delegate()
                {
                    if (x.elemTypeId == MatrixElemTypeId.Single)
                    {
                        fftwf.execute(plan_handle);
                        fftwf.destroy_plan(plan_handle);
                    }
                    else
                    {
                        fftw.execute(plan_handle);
                        fftw.destroy_plan(plan_handle);
                    }
                });
            }

            //  interpolate symmetric parts
            // y(twin) = y(u)*

            if (y.dim3 == 1)
            {
                // A single plane is expanded in one call, passing the column count before the row
                // count.
                Call("fft2d_conjsymmetry", y, tmpConj, y.dim2, y.dim1);
            }
            else
            {
                // Multi-plane case: each plane's half spectrum is sliced out of tmpConj, expanded
                // into a dim1 x dim2 buffer, and stored back into plane iZ of y.
                Type IndicesType = engine.FltType;

                // Index ranges: all rows, the dim2/2+1 half-spectrum columns used for reading, and
                // all dim2 columns used for writing.
                HyMatrix indX = Seq(0, x.dim1-1);
                HyMatrix indY = Seq(0, x.dim2/2);
                var indZ2 = Seq(0, x.dim2 - 1);
    
                // A one-element index reused for the plane number, built with the same float
                // element type as the ranges.
                var indZ = new HyMatrix(engine, IndicesType, GenericTypes.NewArray(IndicesType, 1), ElemMaxDims.None, new int[] { 1 });

                var ySlice = new HyComplexMatrix(engine, null, new int[] { x.dim1, x.dim2 });
                
                for (int iZ = 0; iZ < x.dim3; iZ++)
                {

                    // BeginWrite precedes overwriting the shared index value on each iteration.
                    indZ.BeginWrite();
                    indZ[0] = iZ;
                    // Each index gets an extra reference before it is handed to the slice call, so
                    // the Release calls after the loop still have a reference to drop.
                    indX.Addref();
                    indY.Addref();
                    indZ.Addref();
    
                    var conjSlice = (HyComplexMatrix)engine.ArrayGetSliceAt(tmpConj, new QValue[] { indX, indY, indZ }, BoundaryAccessMode.Default);
                    Call("fft2d_conjsymmetry", ySlice, conjSlice, x.dim2, x.dim1);

                    // References are taken again for the write-back call, including on indZ2,
                    // which the read did not use.
                    indX.Addref();
                    indZ2.Addref();
                    indZ.Addref();
                    engine.ArraySetSliceAt(y, new QValue[] { indX, indZ2, indZ }, ySlice, BoundaryAccessMode.Default);

                    // conjSlice is a new slice on each iteration and is released here, while
                    // ySlice is reused and overwritten by the next plane.
                    conjSlice.Release();
                }

                // Each index and the plane buffer are released once, after all planes are written.
                indX.Release();
                indY.Release();
                indZ2.Release();
                indZ.Release();
                ySlice.Release();
            }
            tmpConj.Release();
        }
        #endregion
        #endregion

        #region 3D-FFT - real to complex
        #region 3D-FFT - real to complex - interface
        /// <summary>
        /// Real-to-complex 3D transform. The half spectrum has dim3/2+1 planes along the last
        /// dimension (4x4x6 gives 4x4x4) and is expanded into y using y's three dimensions.
        /// </summary>
        public void fft3(HyMatrix x, HyComplexMatrix y)
        {
            ComplexMatrix.CheckCompatibleDimensions(y, x);

            var tmpConj = new HyComplexMatrix(engine, null, new int[] { x.dim1, x.dim2, x.dim3 / 2 + 1 });
            tmpConj.AcquireDeviceResources(devMemPool);


            using (Command cmd = engine.CreateCommand(
                    devMemPool.Devices.OfType<CpuDevice>().First(),
                    Pin.Get(x, devMemPool, false), Pin.Get(tmpConj, devMemPool, true)))
            {
                IntPtr plan_handle;
                IntPtr in_ptr = GetPointer(x);
                IntPtr out_ptr = GetPointer(tmpConj);

                lock (SyncRoot)
                {
                    setup_threads(x.dims);
                    
                    if (x.elemTypeId == MatrixElemTypeId.Single)
                    {
                        plan_handle = fftwf.dft_r2c(3, new int[] { x.dim1, x.dim2, x.dim3 }, in_ptr, out_ptr, flags);
                    }
                    else
                    {
                        plan_handle = fftw.dft_r2c(3, new int[] { x.dim1, x.dim2, x.dim3 }, in_ptr, out_ptr, flags);
                    }
                            
                }

                Launch(cmd, delegate()
                {
                    if (x.elemTypeId == MatrixElemTypeId.Single)
                    {
                        fftwf.execute(plan_handle);
                        fftwf.destroy_plan(plan_handle);
                    }
                    else
                    {
                        fftw.execute(plan_handle);
                        fftw.destroy_plan(plan_handle);
                    }
                });
            }

            // Expansion runs after the command block, with y's dimensions as the full spectrum
            // size.
            Call("fft3d_conjsymmetry", y, tmpConj, y.dim1, y.dim2, y.dim3);

            tmpConj.Release();


        }
        #endregion
        #endregion

        #region 1D-IFFT - complex to real

        #region 1D-IFFT - complex to real - interface
        /// <summary>
        /// Complex-to-real 1D inverse along the last dimension, batched the same way as fft1. Only
        /// the first len/2+1 bins of each transform reach FFTW, and the result is scaled by 1/len.
        /// </summary>
        public void ifft1(HyComplexMatrix x, HyMatrix y)
        {
            ComplexMatrix.CheckCompatibleDimensions(x, y);
            int len, count;

            switch (x.numdims)
            {
                case 1:
                    count = 1;
                    len = Math2.LongToInt(x.numel);
                    break;
                case 2:
                    count = x.dim1;
                    len = x.dim2;
                    break;
                case 3:
                    count = x.dim1 * x.dim2;
                    len = x.dim3;
                    break;
                default:
                    // len = last dimension, rest = count
                    count = Math2.LongToInt(x.numel / x.dims[x.numdims - 1]);
                    len = x.dims[x.numdims - 1];
                    break;
            }

            // Packed half spectra, count rows of len/2+1 each; with len 8, bins 0 to 4 are kept
            // per transform.
            var tmpConj = new HyComplexMatrix(engine, null, new int[] { count, len/2+1 });
            tmpConj.AcquireDeviceResources(devMemPool);

            // Packs x into tmpConj before planning. The destination comes first here, the reverse
            // of the forward expansion call.
            Call("ifft1d_conjsymmetry", tmpConj, x, len, count);

            using (Command cmd = engine.CreateCommand(
                devMemPool.Devices.OfType<CpuDevice>().First(),
                Pin.Get(tmpConj, devMemPool, false), Pin.Get(y, devMemPool, true)))
            {
                IntPtr plan_handle;
                IntPtr in_ptr = GetPointer(tmpConj);
                IntPtr out_ptr = GetPointer(y);

                lock (SyncRoot)
                {
                    setup_threads(x.dims);

                    // FFTW's c2r execution may overwrite its input, which here is the temporary
                    // rather than x.
                    if (x.is_singleprec_cplx_mtx)
                    {
                        if (count == 1)
                        {
                            plan_handle = fftwf.dft_c2r(1, new int[] { len }, in_ptr, out_ptr, flags);
                        }
                        else
                        {
                            // Input distance is len/2+1 complex bins; output distance is len real
                            // values.
                            plan_handle = fftwf.many_dft_c2r(1, new int[] { len }, count, in_ptr, IntPtr.Zero, 1, len/2 + 1, out_ptr, IntPtr.Zero, 1, len, flags);
                        }

                    }
                    else
                    {
                        if (count == 1)
                        {
                            plan_handle = fftw.dft_c2r(1, new int[] { len }, in_ptr, out_ptr, flags);
                        }
                        else
                        {
                            plan_handle = fftw.many_dft_c2r(1, new int[] { len }, count, in_ptr, IntPtr.Zero, 1, len/2 + 1, out_ptr, IntPtr.Zero, 1, len, flags);
                            
                        }
                    }
                }

                Launch(cmd, delegate()
                {
                    if (x.is_singleprec_cplx_mtx)
                    {
                        fftwf.execute(plan_handle);
                        fftwf.destroy_plan(plan_handle);
                    }
                    else
                    {
                        fftw.execute(plan_handle);
                        fftw.destroy_plan(plan_handle);
                    }
                });
            }
            // c2r output is unnormalized, so y is divided by the transform length; with len 8 each
            // value is multiplied by 0.125.
            InplaceMultiply(y, 1.0 / len);
            tmpConj.Release();
        }
        #endregion

        #endregion

        #region 2D-IFFT - complex to real

        #region 2D-IFFT - complex to real - interface
        /// <summary>
        /// Complex-to-real 2D inverse over dim1 x dim2, per plane of dim3 when present, scaled by
        /// 1/(dim1*dim2).
        /// </summary>
        public void ifft2(HyComplexMatrix x, HyMatrix y)
        {
            ComplexMatrix.CheckCompatibleDimensions(x, y);
            // Flat buffer with room for dim1*(dim2/2+1)*dim3 half-spectrum elements; a 4x6x2 input
            // gives 32.
            var tmpConj = new HyComplexMatrix(engine, null, new int[] { x.dim1 * (x.dim2/2+1) * x.dim3 });        // for additional memory
            tmpConj.AcquireDeviceResources(devMemPool);

            if (x.numdims < 3)
            {
                Call("ifft2d_conjsymmetry", tmpConj, x, x.dim2, x.dim1);
            }
            else
            {
                for (int iZ = 0; iZ < x.dim3; iZ++)
                {
                    // Packs one plane per call, passing all three dimensions and the plane index
                    // iZ.
                    Call("ifft2d_conjsymmetry_slice", tmpConj, x, x.dim3, x.dim2, x.dim1, iZ);
                }
            }

            using (Command cmd = engine.CreateCommand(
                devMemPool.Devices.OfType<CpuDevice>().First(),
                Pin.Get(tmpConj, devMemPool, false), Pin.Get(y, devMemPool, true)))
            {
                IntPtr plan_handle;
                IntPtr in_ptr = GetPointer(tmpConj);
                IntPtr out_ptr = GetPointer(y);
                lock (SyncRoot)
                {

                    setup_threads(x.dims);

                    if (x.is_singleprec_cplx_mtx)
                    {
                        if (x.numdims < 3)
                        {
                            plan_handle = fftwf.dft_c2r(2, new int[] { x.dim1, x.dim2 }, in_ptr, out_ptr, flags);
                        }
                        else
                        {
                            // replicate in 3rd dimension to get 3D transform
                            plan_handle = fftwf.many_dft_c2r(2, new int[] { x.dim1, x.dim2 }, x.dim3, in_ptr, IntPtr.Zero, x.dim3, 1, out_ptr, IntPtr.Zero, x.dim3, 1, flags);
                        }
                    }
                    else
                    {
                        if (x.numdims < 3)
                        {
                            plan_handle = fftw.dft_c2r(2, new int[] { x.dim1, x.dim2 }, in_ptr, out_ptr, flags);
                        }
                        else
                        {
                            // replicate in 3rd dimension to get 3D transform
                            plan_handle = fftw.many_dft_c2r(2, new int[] { x.dim1, x.dim2 }, x.dim3, in_ptr, IntPtr.Zero, x.dim3, 1, out_ptr, IntPtr.Zero, x.dim3, 1, flags);
                        } 
                    }
                }

                Launch(cmd, delegate()
                {
                    if (x.is_singleprec_cplx_mtx)
                    {
                        fftwf.execute(plan_handle);
                        fftwf.destroy_plan(plan_handle);
                    }
                    else
                    {
                        fftw.execute(plan_handle);
                        fftw.destroy_plan(plan_handle);
                    }
                });
            }

            // Divides by one plane's size; 4x6x2 is scaled by 1/24.
            InplaceMultiply(y, 1.0 / (y.dim1 * y.dim2));
            tmpConj.Release();
        }
        #endregion

        #endregion

        #region 3D-IFFT - complex to real

        #region 3D-IFFT - complex to real - interface
        /// <summary>
        /// Complex-to-real 3D inverse, scaled by 1/(dim1*dim2*dim3). Unlike the other transforms it
        /// executes the plan directly instead of through Launch, so it always runs on the calling
        /// thread.
        /// </summary>
        public void ifft3(HyComplexMatrix x, HyMatrix y)
        {
            ComplexMatrix.CheckCompatibleDimensions(x, y);
            // The packed half spectrum is the first dim3/2+1 planes along the last dimension.
            HyMatrix indX = Seq(0, x.dim1 - 1);
            HyMatrix indY = Seq(0, x.dim2 - 1);
            // Keeps planes 0 to dim3/2 along the last dimension; for 4x4x6 that is planes 0 to 3,
            // giving the 4x4x4 half spectrum that c2r expects.
            HyMatrix indZ = Seq(0, x.dim3 / 2);
            var tmpConj = (HyComplexMatrix)engine.ArrayGetSliceAt(x, new QValue[] { indX, indY, indZ }, BoundaryAccessMode.Default);    // for additional memory
            using (Command cmd = engine.CreateCommand(
                devMemPool.Devices.OfType<CpuDevice>().First(),
                Pin.Get(tmpConj, devMemPool, false), Pin.Get(y, devMemPool, true)))
            {
                IntPtr in_ptr = GetPointer(tmpConj);
                IntPtr out_ptr = GetPointer(y);
                IntPtr plan_handle;

                lock (SyncRoot)
                {
                    setup_threads(x.dims);
                                            
                    if (x.is_singleprec_cplx_mtx)
                    {
                        plan_handle = fftwf.dft_c2r(3, new int[] { x.dim1, x.dim2, x.dim3 }, in_ptr, out_ptr, flags);
                    }
                    else
                    {
                        plan_handle = fftw.dft_c2r(3, new int[] { x.dim1, x.dim2, x.dim3 }, in_ptr, out_ptr, flags);
                    }
                }

                // Executed inline inside the command block; cmd.IsAsync is not consulted.
                if (x.is_singleprec_cplx_mtx)
                {
                    fftwf.execute(plan_handle);
                    fftwf.destroy_plan(plan_handle);
                }
                else
                {
                    fftw.execute(plan_handle);
                    fftw.destroy_plan(plan_handle);
                }
            }
      


            // For a 4x4x6 result the factor is 1/96.
            InplaceMultiply(y, 1.0 / (y.dim1 * y.dim2 * y.dim3));
            tmpConj.Release();
        }
        #endregion

        #endregion

        #endregion

        /// <summary>
        /// Releases FFTW thread support only when setup_threads has run and cleanup has not yet
        /// happened. On Unix and macOS nothing is released, matching the setup.
        /// </summary>
        public void Dispose()
        {
            if (!initialized || isDisposed)
                return;

            switch (RuntimeSystem.Platform)
            {
                case RuntimeSystem.Platforms.Unix:
                case RuntimeSystem.Platforms.MacOS:
                    break;

                default:
                    // The library is chosen by the engine's scalar type, the same test used when
                    // thread support was loaded.
                    if (engine.TypeEnvironment.ScalarType == ScalarTypes.Single)
                    {
                        fftwf.cleanup_threads();
                    }
                    else if (engine.TypeEnvironment.ScalarType == ScalarTypes.Double)
                    {
                        fftw.cleanup_threads();
                    }
                    break;
            }

            // Set after cleanup so a second Dispose returns early.
            isDisposed = true;
        }

        #region Interface compatibility methods
        /// <summary>
        /// Reports CPU as the only target.
        /// </summary>
        public PlatformTargets Targets { get { return PlatformTargets.CPU; } }

        /// <summary>
        /// Integer-direction overload. The sign is flipped before the cast, so a caller's 1 becomes
        /// -1 and -1 becomes 1 as an fftw_direction value.
        /// </summary>
        public void fft1(HyComplexMatrix x, HyComplexMatrix y, int dir)
        {
            fft1(x, y, (fftw_direction)(-dir));
        }

        /// <summary>
        /// Same sign flip as the 1D integer overload.
        /// </summary>
        public void fft2(HyComplexMatrix x, HyComplexMatrix y, int dir)
        {
            fft2(x, y, (fftw_direction)(-dir));
        }

        /// <summary>
        /// Same sign flip as the 1D integer overload, forwarding to the 3D complex transform.
        /// </summary>
        public void fft3(HyComplexMatrix x, HyComplexMatrix y, int dir)
        {
            fft3(x, y, (fftw_direction)(-dir));
        }
        #endregion
    }




}
