/*
 * Carries out FFT requests by calling named functions on the engine's evaluation stack rather than
 * computing transforms itself. Each public method gets a new result value from such a call, copies
 * it into the caller's output matrix, and then releases that temporary. Forward transforms of real
 * input first convert the input to complex and then reuse the complex forward path.
 */
using Quasar.Computations;
using Quasar.Computations.Math;

namespace Quasar.HyperionEngine.Gateways
{
    using Quasar.HyperionEngine.Interfaces;    
    using Quasar.HyperionEngine.DataStructures;
        
    internal sealed class DefaultFFTProvider : IFFTProvider
    {
        readonly Computations.PlatformTargets targets;
        readonly ComputationEngine engine;

        public DefaultFFTProvider(ComputationEngine engine, Computations.PlatformTargets targets)
        {
            this.targets = targets;
            this.engine = engine;
        }
        
        public Computations.PlatformTargets Targets { get { return targets; } }

        /// <summary>
        /// Pushes the arguments, calls the function by name with their count, and pops one value as
        /// the result.
        /// </summary>
        QValue Call(string functionName, params QValue[] args)
        {
            var evalStack = engine.EvaluationStack;
            evalStack.PushRef(args);
            evalStack.FunctionCall(functionName, args.Length);
            return evalStack.Pop();
        }

        /// <summary>
        /// Runs the "complex" function on x; the result is cast to ComplexMatrix first and then to
        /// HyComplexMatrix.
        /// </summary>
        HyComplexMatrix Complex(QValue x)
        {
            var evalStack = engine.EvaluationStack;
            evalStack.PushRef(x);
            evalStack.FunctionCall("complex", 1);
            return (HyComplexMatrix)(ComplexMatrix)evalStack.Pop();
        }

        /// <summary>
        /// Picks a single device to copy from: the first whose buffer is allocated and marked
        /// dirty, otherwise the first allocated one. For example, with device 0 allocated and clean
        /// and device 1 allocated and dirty, it copies from device 1. If no buffer is allocated,
        /// dst is left unchanged.
        /// </summary>
        void Copy(HyComplexMatrix src, HyComplexMatrix dst)
        {
        var memResource = src.MemResource;

            for (int i = 0; i < memResource.NumDevices; i++)
                if (memResource.IsAllocated(i) && memResource.IsDirty(i))
                {
                    src.TransferBufferTo(engine, dst, i, true);
                    return;
                }
            for (int i = 0; i < memResource.NumDevices; i++)
                if (memResource.IsAllocated(i))
                {
                    src.TransferBufferTo(engine, dst, i, true);
                    return;
                }
        }

        /// <summary>
        /// Uses the same device choice as the complex overload, but passes one more true flag to
        /// TransferBufferTo.
        /// </summary>
        void Copy(HyMatrix src, HyMatrix dst)
        {
            var memResource = src.MemResource;
            
            for(int i = 0; i < memResource.NumDevices; i++)
                if (memResource.IsAllocated(i) && memResource.IsDirty(i))
                {
                    src.TransferBufferTo(engine, dst, i, true, true);
                    return;
                }
            for (int i = 0; i < memResource.NumDevices; i++)
                if (memResource.IsAllocated(i))
                {
                    src.TransferBufferTo(engine, dst, i, true, true);
                    return;
                }
        }

        /// <summary>
        /// Any dir above zero selects the forward transform; zero and negative values select the
        /// inverse.
        /// </summary>
        public void fft1(HyComplexMatrix x, HyComplexMatrix y, int dir)
        {
            var _y = (HyComplexMatrix)(ComplexMatrix)Call(dir > 0 ? "$fft1" : "$ifft1", x);
            Copy(_y, y);
            _y.Release();
        }

        public void fft2(HyComplexMatrix x, HyComplexMatrix y, int dir)
        {
            var _y = (HyComplexMatrix)(ComplexMatrix)Call(dir>0 ? "$fft2" : "$ifft2", x);
            Copy(_y, y);
            _y.Release();
        }

        public void fft3(HyComplexMatrix x, HyComplexMatrix y, int dir)
        {
            var _y = (HyComplexMatrix)(ComplexMatrix)Call(dir>0 ? "$fft3" : "$ifft3", x);
            Copy(_y, y);
            _y.Release();
        }

        /// <summary>
        /// The complex copy of x is a temporary, so it is released once the forward transform (dir
        /// 1) has been written into y.
        /// </summary>
        public void fft1(HyMatrix x, HyComplexMatrix y)
        {
            var x_complex = Complex(x);
            fft1(x_complex, y, 1);
            x_complex.Release();
        }

        public void fft2(HyMatrix x, HyComplexMatrix y)
        {
            var x_complex = Complex(x);
            fft2(x_complex, y, 1);
            x_complex.Release();
        }

        public void fft3(HyMatrix x, HyComplexMatrix y)
        {
            var x_complex = Complex(x);
            fft3(x_complex, y, 1);
            x_complex.Release();
        }

        /// <summary>
        /// Complex-to-real inverse transform: the "$irealfft" functions return a real matrix, which
        /// is copied into y.
        /// </summary>
        public void ifft1(HyComplexMatrix x, HyMatrix y)
        {
            var _y = (HyMatrix)(Matrix)Call("$irealfft1", x);
            Copy(_y, y);
            _y.Release();
        }

        public void ifft2(HyComplexMatrix x, HyMatrix y)
        {
            var _y = (HyMatrix)(Matrix)Call("$irealfft2", x);
            Copy(_y, y);
            _y.Release();
        }

        public void ifft3(HyComplexMatrix x, HyMatrix y)
        {
            var _y = (HyMatrix)(Matrix)Call("$irealfft3", x);
            Copy(_y, y);
            _y.Release();
        }

        public void Dispose() { }
    }
}
