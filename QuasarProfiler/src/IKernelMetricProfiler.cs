using System.Collections.Generic;

namespace Quasar.Profiler
{
	/// <summary>
	/// A profiler that collects hardware metrics of selected kernel launches.
	/// </summary>
	public interface IKernelMetricProfiler
	{
		/// <summary>
		/// The metrics measured for one launch, or null when it was not profiled.
		/// </summary>
		IDictionary<string, MetricValue> GetMetricValues(LaunchDims launchDims);

		/// <summary>
		/// The metrics of the first profiled launch.
		/// </summary>
		IDictionary<string, MetricValue> GetAnyMetricValues();

		/// <summary>
		/// Stores the speed-of-light results in the kernel information of a profile.
		/// </summary>
		void UpdateSpeedOfLightData(ExtendedProfiler extendedProfiler);
		/// <summary>
		/// Stores the instruction execution counts of the profiled kernels in the kernel
		/// information of a profile, for the line level views.
		/// </summary>
		void UpdateLineLevelProgramProfilingInformation(ExtendedProfiler extendedProfiler);

		/// <summary>
		/// Ends profiling and collects the outstanding results.
		/// </summary>
		void Close();

		string[] MetricNames { get; set; }
		LaunchDims[] KernelLaunchDims { get; set; }
		long[] KernelDurationPerLaunchDim { get; set; }
		Dictionary<string, long> KernelDurationPerKernelName { get; set; }
		long[] KernelCalls { get; set; }
		string KernelName { get; }
		KernelMetricProfilingModes ProfilingMode { get; }
		bool SupportsCustomMetrics { get; }
	}
}
