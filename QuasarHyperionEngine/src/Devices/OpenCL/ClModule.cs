using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Quasar;
using Quasar.Computations;

using OpenCL.Net;

namespace Quasar.HyperionEngine.Devices.OpenCL
{
	/// <summary>
	/// Manages OpenCL modules and kernels
	/// </summary>
	sealed class ClModule : IModule
	{
		readonly string moduleName;

		bool isDisposed;

		/// <summary>
		/// The list of kernel functions defined in this module.
		/// </summary>
		readonly Dictionary<string, ClComputeKernel> kernels;

		/// <summary>
		/// Initializes a new instance of the <see cref="ClModule"/> class.
		/// </summary>
		public ClModule(string moduleName, Program program, IEnumerable<Kernel> kernels)
		{
			this.moduleName = moduleName;
			this.Program = program;
			this.kernels = new Dictionary<string, ClComputeKernel>();
			// Kernels are keyed by the name OpenCL reports for them. A duplicate name makes
			// Dictionary.Add throw.
			foreach (var cl_kernel in kernels)
			{
				ErrorCode ec;
				var name = Cl.GetKernelInfo(cl_kernel, KernelInfo.FunctionName, out ec).ToString();
				ClMgr.VerifyErrorCode(ec);
				this.kernels.Add(name, new ClComputeKernel(moduleName, name, cl_kernel));
			}
		}

		public Program Program { get; set; }

		/// <summary>
		/// Unloads the program and releases its resources.
		/// </summary>
		internal void Unload()
		{
			if (isDisposed)
				throw new InvalidOperationException("OpenCL engine - program has already been unloaded!");
			// The error check runs before isDisposed is set, so a failed release leaves the module
			// unloadable a second time.
			foreach (var kernel in kernels.Values)
				ClMgr.VerifyErrorCode(Cl.ReleaseKernel(kernel.Kernel));
			ClMgr.VerifyErrorCode(Cl.ReleaseProgram(Program));

			isDisposed = true;
		}

		public IComputeKernel FindKernel(string kernelName, bool raiseException)
		{
			// try to find the kernel descriptor
			ClComputeKernel ker;
			if (kernels.TryGetValue(kernelName, out ker))
				return ker;
			// try to find the kernel using the fixex name identifier
			kernelName = Regex.Replace(kernelName, @"[^\w]", "_");
			if (kernels.TryGetValue(kernelName, out ker))
				return ker;
			// a program kernel's descriptor may carry the C++ kernel back-end's name "name_inner"
			// (or "name_inner__prime"), of which the OpenCL back-end defines "name"
			if (kernels.TryGetValue(Regex.Replace(kernelName, "_inner(?=(__prime)?$)", ""), out ker))
				return ker;
			if(raiseException)
				throw new InvalidOperationException(String.Format("OpenCL module '{0}' has no kernel function with name '{1}'!",
					moduleName, kernelName));
			return null;
		}

		public string ModuleName { get { return moduleName; } }
	}
}
