using GASS.CUDA;
using GASS.CUDA.Types;
using Quasar.Computations;
using System;
using System.Runtime.InteropServices;

namespace Quasar.HyperionEngine.Devices.CUDA
{
    /// <summary>
    /// Kernel launches and device function pointers of the CUDA device.
    /// </summary>
    public partial class CuDevice
    {
        // Keys of the packed-argument form of cuLaunchKernel (the "extra" array).
        private static readonly IntPtr CU_LAUNCH_PARAM_END = new IntPtr(0);
        private static readonly IntPtr CU_LAUNCH_PARAM_BUFFER_POINTER = new IntPtr(1);
        private static readonly IntPtr CU_LAUNCH_PARAM_BUFFER_SIZE = new IntPtr(2);

        /// <seealso cref="IComputationDevice.LaunchKernel"/>
        /// <remarks>
        /// The arguments packed by <see cref="CuKernelLaunchParams"/> are passed as one buffer.
        /// The launch is queued on the stream (the default stream when stream is null); the
        /// callback runs once the kernel has completed, with the launch error if there was one.
        /// Without a callback, a launch error is thrown.
        /// </remarks>
        public void LaunchKernel(IKernelLaunchParams _params, IExecutionStream _stream, Action<IKernelLaunchParams, Exception> callbackFunction)
        {
            var @params = (CuKernelLaunchParams)_params;
            var stream = (CuExecutionStream)_stream;
            ComputationEngine.Log(LogMsg.KernelLaunches, "CUDA device: launch kernel {0} (module {1}) async={2}",
                _params.kernel.Name, _params.kernel.DeclaringModule, stream != null);

            ((CuComputationUnit)@params.targetUnit).Select();
            Exception launchException = null;
            IntPtr argBuffer;
            int argSize;
            @params.BeginReadParams(out argBuffer, out argSize);
            IntPtr sizePtr = Marshal.AllocHGlobal(IntPtr.Size);
            try
            {
                Marshal.WriteIntPtr(sizePtr, new IntPtr(argSize));
                IntPtr[] extra = { CU_LAUNCH_PARAM_BUFFER_POINTER, argBuffer, CU_LAUNCH_PARAM_BUFFER_SIZE, sizePtr, CU_LAUNCH_PARAM_END };
                CUResult result = CUDADriver.cuLaunchKernel(@params.Function,
                    (uint)@params.griddim1, (uint)@params.griddim2, (uint)@params.griddim3,
                    (uint)@params.blkdim1, (uint)@params.blkdim2, (uint)@params.blkdim3,
                    (uint)(@params.sharedMemSize ?? 0), stream, null, extra);
                if (result != CUResult.Success)
                    launchException = new CUDAException(result);
            }
            finally
            {
                Marshal.FreeHGlobal(sizePtr);
                @params.EndReadParams();
            }

            if (callbackFunction == null)
            {
                if (launchException != null)
                    throw launchException;
            }
            else if (stream != null && launchException == null)
                stream.EnqueueOperation(() => callbackFunction(@params, null));
            else
                callbackFunction(@params, launchException);
        }

        /// <summary>
        /// Device address of the function of a lambda expression. The generated module keeps it
        /// in the global "p" + symbol name; the pointer is registered in the function store, so
        /// that it can be mapped back to the lambda.
        /// </summary>
        public CUdeviceptr GetDevicePtr(QLambdaExpression lambda)
        {
            var descriptor = lambda.functionDescriptor;
            var module = (CuModule)ComputationEngine.Current.FindModule(this, descriptor.declaring_module);
            if (module == null)
                throw new InvalidOperationException(String.Format("CUDA device: module '{0}' of function '{1}' is not loaded!",
                    descriptor.declaring_module, descriptor.symbol_name));
            Select();
            CUdeviceptr global = cuda.GetModuleGlobal(module, "p" + descriptor.symbol_name);
            var value = new CUdeviceptr[1];
            cuda.CopyDeviceToHost(global, value);
            DeviceContext.FunctionStore.Add(value[0], lambda);
            return value[0];
        }
    }
}
