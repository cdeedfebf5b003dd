namespace Quasar.Redshift.GUI
{
	/// <summary>
	/// How Debug > Start runs the startup program; the values are those of the start mode radio
	/// actions.
	/// </summary>
	public enum StartModes
	{
		/// <summary>In the IDE's debugger.</summary>
		InternalDebugging,
		/// <summary>In the IDE, without breakpoints.</summary>
		InternalNoDebugging,
		/// <summary>As a separate Quasar process.</summary>
		ExternalNoDebugging,
		/// <summary>As a separate process under CUDA memcheck.</summary>
		ExternalCUDAMemcheck
	}
}
