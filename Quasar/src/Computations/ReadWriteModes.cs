using System;

namespace Quasar.Computations
{
	/// <summary>
	/// Read write modes.
	/// </summary>
	[Flags]
	public enum ReadWriteModes
	{
		None = 0,
		Read = 1,
		Write = 2,
		/// <summary>
		/// ReadOnly and WriteOnly equal Read and Write. ReadWrite holds both bits, so test with
		/// HasFlag, not ==.
		/// </summary>
		ReadOnly = Read,
		WriteOnly = Write,
		ReadWrite = Read | Write,
		/// <summary>
		/// Written data is not kept in a cache: every write goes through to the object.
		/// </summary>
		DontCacheWrite = 4,
	}
}
