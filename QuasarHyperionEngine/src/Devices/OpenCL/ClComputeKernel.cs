/*
 * Wraps one compiled OpenCL kernel handle with its module and name. It answers per-unit work-group
 * queries through Cl.GetKernelWorkGroupInfo on the unit's OpenCL device, so every unit passed in
 * must be a ClComputationUnit.
 */
using System;
using OpenCL.Net;

namespace Quasar.HyperionEngine.Devices.OpenCL
{
	internal sealed class ClComputeKernel : IComputeKernel
    {
        private readonly string declaringModule;
        private readonly string kernelName;
        private readonly Kernel kernel;
        private readonly bool isPrime;
        private int maxThreadsPerBlock;

        public ClComputeKernel(string declaringModule, string kernelName, Kernel kernel)
        {
            this.declaringModule = declaringModule;
            this.kernelName = kernelName;
            this.kernel = kernel;
            // A name ending in __prime marks a prime function.
            this.isPrime = kernelName.EndsWith("__prime");
        }

        public Kernel Kernel { get { return kernel; } }

		/// <summary>
		/// Computed once and cached as half the kernel's work-group size on the first unit asked,
		/// e.g. 1024 gives 512. Later calls return that value for any unit, and 0 means not yet
		/// computed.
		/// </summary>
		public int GetMaxThreadsPerBlock(IComputationUnit unit)
		{
			if (maxThreadsPerBlock == 0) {
				ErrorCode error;
				maxThreadsPerBlock = Cl.GetKernelWorkGroupInfo(kernel, ((ClComputationUnit)unit).openclDevice, KernelWorkGroupInfo.WorkGroupSize, out error).CastTo<int>() / 2;
				ClMgr.VerifyErrorCode(error);
			}
			return this.maxThreadsPerBlock;
		}

		/// <summary>
		/// Queried on every call, not cached; NV_CalculateOccupancy uses the result as the warp
		/// size.
		/// </summary>
		public int GetWarpSize(IComputationUnit unit)
		{
			ErrorCode error;
			int val = Cl.GetKernelWorkGroupInfo(kernel, ((ClComputationUnit)unit).openclDevice, KernelWorkGroupInfo.PreferredWorkGroupSizeMultiple, out error).CastTo<int>();
			ClMgr.VerifyErrorCode(error);
			return val;
		}

        public string DeclaringModule { get { return declaringModule; } }

        public string Name { get { return kernelName; } }

        public bool IsPrimeFunction { get { return isPrime; } }

		/// <summary>
		/// Fixed at 63 for every unit; it feeds the register limits in the NVIDIA occupancy
		/// estimate.
		/// </summary>
		public int GetNumRegisters(IComputationUnit unit)
		{
			return 63;
		}
	}
}
