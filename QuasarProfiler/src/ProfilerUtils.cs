using System;
using System.Collections.Generic;
using System.Linq;

namespace Quasar.Profiler
{
	/// <summary>
	/// Helpers shared by the CUPTI based profilers.
	/// </summary>
	public static class ProfilerUtils
	{
		/// <summary>
		/// The API version of the CUPTI library (1 for CUDA 4.0 ... 12 for CUDA 10.0).
		/// </summary>
		public static uint GetCUPTIVersion()
		{
			uint version = 0;
			Verify(CUPTI.CUptiActivity.CuptiGetVersion(ref version));
			return version;
		}

		/// <summary>
		/// Turns a failed CUPTI call into an exception.
		/// </summary>
		[System.Diagnostics.DebuggerStepThrough]
		public static void Verify(CUPTI.CUptiResult result)
		{
			if (result != CUPTI.CUptiResult.CUPTI_SUCCESS)
				throw new ApplicationException(string.Format("CUPTI error: {0} ({1})", result, (int) result));
		}

		/// <summary>
		/// Stores the execution counts per instruction address of a kernel (summed per pc and
		/// sorted by pc) in the kernel information of every module that launched it.
		/// </summary>
		public static void StorePcLevelInfo(ExtendedProfiler extendedProfiler, LaunchDims[] launchDims, string kernelName, IEnumerable<KeyValuePair<uint, uint>> pcExecutions)
		{
			if (launchDims == null || kernelName == null) return;
			var pcLevelInfo = pcExecutions.GroupBy(e => e.Key)
				.Select(g => new ExtendedProfiler.PcLevelProfilingInfo { pc = g.Key, execCount = (uint) g.Sum(e => (long) e.Value) })
				.OrderBy(e => e.pc).ToArray();
			foreach (var moduleName in launchDims.Where(ld => ld.kernelName == kernelName).Select(ld => ld.moduleName).Distinct())
			{
				var kernelInfo = extendedProfiler.GetKernelFunctionInfo(moduleName, kernelName);
				if (kernelInfo == null || !kernelInfo.IsValid) continue;
				kernelInfo.pcLevelInfo = pcLevelInfo;
				extendedProfiler.SetKernelFunctionInfo(moduleName, kernelName, kernelInfo);
			}
		}
	}
}
