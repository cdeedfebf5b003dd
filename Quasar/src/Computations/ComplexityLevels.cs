namespace Quasar.Computations
{
	/// <summary>
	/// Thresholds of FunctionDescriptor.complexity_level, the estimated cost of one thread of a
	/// kernel or device function. Below High a kernel counts as light: the CUDA engine and the
	/// load balancer may run small light kernels on the CPU, and the debugger interprets light
	/// device functions instead of calling their native code.
	/// </summary>
	public static class ComplexityLevels
	{
		public const int High = 8;
	}
}
