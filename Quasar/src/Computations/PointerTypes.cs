namespace Quasar.Computations
{
	/// <summary>
	/// Pointer types.
	/// </summary>
	public enum PointerTypes
	{
		/// <summary>
		/// The values come from declaration order (0 to 3); reordering the members changes them.
		/// </summary>
		CPUPointer,
		CUDADevicePointer,
        OpenCLPointer,
        ManagedPointer
	}
}
