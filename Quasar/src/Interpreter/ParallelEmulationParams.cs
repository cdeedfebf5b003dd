using System;

namespace Quasar.Interpreter
{
	// experiment with *very* crude approximations to see if the re-map *might* work
	// idea is to keep relevant capabilities but allow the structure of iteration thru the
	// state space to be transformed
	// e.g. sequential CPU has a queue of threads to execute: maintains thread ordering and allows interrupts
	// GPU executes multiple threads in parallel: simulated by iteration thru thread params sequentially
	// but preserving output schedule (*should* as COMPUTATION kernels must be independent)
	[Serializable()]
	public class ParallelEmulationParams
	{
		/// <summary>
		/// Sequential runs threads one by one; MimickedConcurrency iterates thread parameters in
		/// turn while keeping the output schedule.
		/// </summary>
		public enum Model
		{
			Sequential,
			MimickedConcurrency
		}
		/// <summary>
		/// Defaults to Sequential, the first enum member, until it is set.
		/// </summary>
		public Model model;
		public ParallelEmulationParams ()
		{
		}
	}
}
