using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Quasar.Computations.CPU;

namespace Quasar.HyperionEngine.Devices.CPU
{
	/// <summary>
	/// A native module (shared library compiled by the C++ back-end) loaded on a CPU device.
	/// Loading runs the module's "module_init" export, unloading its "module_term" export.
	/// </summary>
	internal sealed class CpuModule : IModule
	{
		private delegate void ModuleInitDelegate(IntPtr hostprivParams, IntPtr moduleDetails, int flags);
		private delegate void ModuleTermDelegate();

		private readonly CpuDevice device;
		private readonly string moduleName;
		private IntPtr hModule;
		private readonly Dictionary<string, IComputeKernel> kernelCache = new Dictionary<string, IComputeKernel>();

		/// <summary>
		/// Address of the module's "_error" record, IntPtr.Zero when the module exports none.
		/// </summary>
		public readonly IntPtr errorStructPtr;

		public CpuModule(CpuDevice device, string moduleName, IntPtr hModule)
		{
			this.device = device;
			this.moduleName = moduleName;
			this.hModule = hModule;

			errorStructPtr = CpuMgr.Generic_GetProcAddress(hModule, "_error");

			IntPtr initPtr = CpuMgr.Generic_GetProcAddress(hModule, "module_init");
			if (initPtr != IntPtr.Zero)
			{
				// The host parameters live in unmanaged memory only for the duration of the call.
				object hostprivParams = device.NativeInterface.InitHost();
				IntPtr hostprivParamsPtr = Marshal.AllocHGlobal(Marshal.SizeOf(hostprivParams));
				try
				{
					Marshal.StructureToPtr(hostprivParams, hostprivParamsPtr, false);
					var moduleInit = (ModuleInitDelegate)Marshal.GetDelegateForFunctionPointer(initPtr, typeof(ModuleInitDelegate));
					moduleInit(hostprivParamsPtr, IntPtr.Zero, 0);
				}
				finally
				{
					Marshal.FreeHGlobal(hostprivParamsPtr);
				}
			}
		}

		public CpuDevice Device
		{
			get { return device; }
		}

		public string ModuleName
		{
			get { return moduleName; }
		}

		/// <summary>
		/// Looks the kernel up as "_name", "name", "name_cpu" and "name_inner" (the C++ kernel
		/// back-end's name of a kernel that is also built for OpenCL, whose name the descriptor
		/// carries), in this order. A kernel that is not found gives null, or an exception when
		/// raiseException is set.
		/// </summary>
		public IComputeKernel FindKernel(string kernelName, bool raiseException)
		{
			if (hModule == IntPtr.Zero)
				throw new ObjectDisposedException(moduleName);

			IComputeKernel kernel;
			if (kernelCache.TryGetValue(kernelName, out kernel))
				return kernel;

			IntPtr ptr = CpuMgr.Generic_GetProcAddress(hModule, "_" + kernelName);
			if (ptr == IntPtr.Zero)
				ptr = CpuMgr.Generic_GetProcAddress(hModule, kernelName);
			if (ptr == IntPtr.Zero)
				ptr = CpuMgr.Generic_GetProcAddress(hModule, kernelName + "_cpu");
			if (ptr == IntPtr.Zero)
				ptr = CpuMgr.Generic_GetProcAddress(hModule, kernelName + "_inner");
			if (ptr == IntPtr.Zero)
			{
				if (raiseException)
					throw new InvalidOperationException(String.Format("Function '{0}' not found in CPU module '{1}'!", kernelName, moduleName));
				return null;
			}

			kernel = new CpuComputeKernel(this, kernelName, ptr);
			kernelCache[kernelName] = kernel;
			return kernel;
		}

		/// <summary>
		/// Runs the module's "module_term" export and unloads the library.
		/// </summary>
		public void Unload()
		{
			if (hModule == IntPtr.Zero)
				return;
			IntPtr termPtr = CpuMgr.Generic_GetProcAddress(hModule, "module_term");
			if (termPtr != IntPtr.Zero)
				((ModuleTermDelegate)Marshal.GetDelegateForFunctionPointer(termPtr, typeof(ModuleTermDelegate)))();
			kernelCache.Clear();
			CpuMgr.Generic_FreeLibrary(hModule);
			hModule = IntPtr.Zero;
		}
	}
}
