using System;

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
	}
}
