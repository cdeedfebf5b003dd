using GASS.CUDA;
using GASS.CUDA.Types;

namespace Quasar.HyperionEngine.Devices.CUDA
{
    /// <summary>
    /// A kernel function of a module loaded on a CUDA device.
    /// </summary>
    internal sealed class CuComputeKernel : IComputeKernel
    {
        private readonly CuDevice device;
        private readonly CuModule module;
        private readonly string kernelName;
        private readonly CUfunction function;

        public CuComputeKernel(CuDevice device, CuModule module, string kernelName, CUfunction function)
        {
            this.device = device;
            this.module = module;
            this.kernelName = kernelName;
            this.function = function;
        }

        public CuModule Module
        {
            get { return module; }
        }

        public CUfunction Function
        {
            get { return function; }
        }

        #region IComputeKernel Members

        public string DeclaringModule
        {
            get { return module.ModuleName; }
        }

        public string Name
        {
            get { return kernelName; }
        }

        /// <summary>
        /// Prime functions (suffix "__prime") are the variants that share the texture symbols of
        /// their base function.
        /// </summary>
        public bool IsPrimeFunction
        {
            get { return kernelName.EndsWith("__prime"); }
        }

        public int GetMaxThreadsPerBlock(IComputationUnit unit)
        {
            ((CuComputationUnit)unit).Select();
            return device.cuda.GetFunctionAttribute(function, CUFunctionAttribute.CU_FUNC_ATTRIBUTE_MAX_THREADS_PER_BLOCK);
        }

        public int GetNumRegisters(IComputationUnit unit)
        {
            ((CuComputationUnit)unit).Select();
            return device.cuda.GetFunctionAttribute(function, CUFunctionAttribute.CU_FUNC_ATTRIBUTE_NUM_REGS);
        }

        #endregion
    }
}
