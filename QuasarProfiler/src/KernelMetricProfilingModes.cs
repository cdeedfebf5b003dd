namespace Quasar.Profiler
{
	/// <summary>
	/// Which kernel launches a kernel metric profiler collects metrics for.
	/// </summary>
	public enum KernelMetricProfilingModes
	{
		/// <summary>
		/// Every launch of the kernel with the given name (once per name).
		/// </summary>
		ProfileKernelByName,
		/// <summary>
		/// Launches of the named kernel whose launch dimensions are listed in KernelLaunchDims.
		/// </summary>
		ProfileKernelsByLaunchDims,
		/// <summary>
		/// Every kernel of the given module (once per kernel).
		/// </summary>
		ProfileKernelsInModule,
		/// <summary>
		/// Every kernel, with the speed-of-light metric set.
		/// </summary>
		ProfileSpeedOfLight
	}
}
