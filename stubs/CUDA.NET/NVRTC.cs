// Stand-in for CUDA.NET's NVRTC binding (GASS.CUDA.NVRTC, the CUDA runtime compiler): there is no CUDA
// toolkit on this machine, so a compilation always fails and the log says why; no PTX is ever produced.
using System;

namespace GASS.CUDA.NVRTC
{
	/// <summary>One NVRTC program: CUDA C++ source with its named headers.</summary>
	public class CudaRuntimeCompiler
	{
		private string log = "";

		public CudaRuntimeCompiler(string source, string name, string[] headers, string[] includeNames)
		{
		}

		/// <summary>Compiles with the given options; false: NVRTC is not installed.</summary>
		public bool Compile(string[] options)
		{
			log = "NVRTC is not available: no CUDA toolkit is installed on this machine.";
			return false;
		}

		public string GetLogAsString() { return log; }

		/// <summary>The PTX of a successful compilation; there is none.</summary>
		public byte[] GetPTX() { throw new InvalidOperationException("NVRTC produced no PTX: " + log); }
	}
}
