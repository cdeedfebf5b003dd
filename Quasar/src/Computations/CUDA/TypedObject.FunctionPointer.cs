using System;

using GASS.CUDA;
using GASS.CUDA.Types;

namespace Quasar.Computations.CUDA
{
    public unsafe partial class CuTypedObject : QTypedObject
    {
        /// <summary>
        /// Gets the device function pointer of a lambda expression whose code lives in a CUDA
        /// module: the generated module stores it in the global "p" + symbol name
        /// (__device__ void (*p&lt;symbol&gt;)() = ...). The lambda's declaring module has to be
        /// registered.
        /// </summary>
        public static CUdeviceptr GetFunctionPointer(QLambdaExpression lambda)
        {
            var descriptor = lambda.functionDescriptor;
            CUmodule module = CuMgr.Engine.GetModule(descriptor.declaring_module);
            CUdeviceptr global = CuMgr.cuda.GetModuleGlobal(module, "p" + descriptor.symbol_name);
            var value = new CUdeviceptr[1];
            CuMgr.cuda.CopyDeviceToHost<CUdeviceptr>(global, value);
            return value[0];
        }
    }
}
