using System;

namespace Quasar.HyperionEngine.Devices.CPU
{
	/// <summary>
	/// A CPU implementation of a compute kernel for a compute device
	/// </summary>
	internal sealed class CpuComputeKernel : IComputeKernel
	{
		private CpuModule module;
		private string kernelName;
		/// <summary>
		/// Native entry point of the kernel inside its module; this class only stores it.
		/// </summary>
		private IntPtr ptr;

		public CpuComputeKernel(CpuModule module, string kernelName, IntPtr ptr)
		{
			this.module = module;
			this.kernelName = kernelName;
			this.ptr = ptr;
		}

		public IntPtr Pointer
		{
			get { return ptr; }
		}

		public CpuModule Module
		{
			get { return module; }
		}

		public CpuDevice Device
		{
			get { return module.Device; }
		}

		#region IComputeKernel Members

		string IComputeKernel.DeclaringModule
		{
			get { return module.ModuleName; }
		}

		string IComputeKernel.Name
		{
			get { return kernelName; }
		}

		int IComputeKernel.GetMaxThreadsPerBlock(IComputationUnit unit)
		{
			// A fixed limit regardless of unit; note it differs from the unit's
			// MaxThreadsPerBlock, which follows processor count.
			return 1024;
		}

		bool IComputeKernel.IsPrimeFunction
		{
			get { return false; }
		}


		int IComputeKernel.GetNumRegisters(IComputationUnit unit)
		{
			// Register count is always zero for the CPU kernel.
			return 0;
		}

		#endregion
	}
}
