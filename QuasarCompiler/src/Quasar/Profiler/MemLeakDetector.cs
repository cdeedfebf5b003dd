using System;
using System.Collections.Generic;
using System.Linq;

using Quasar.Compiler;
using Quasar.Computations;
using Quasar.Computations.CPU;

namespace Quasar.Profiler
{
	/// <summary>
	/// Memory-leak detector (--memleak): follows the memory allocations and releases that the
	/// engine reports, remembers the source line of each allocation, and lists the blocks that were
	/// never released. The element memory of the CPU matrices, which the engines do not report
	/// block by block, is compared with what was held when the detector was created.
	/// </summary>
	public class MemLeakDetector : ProfilerBase
	{
		private sealed class Allocation
		{
			public long bytes;
			public string name;
			public int depth;
			public string line;
		}

		private readonly IComputationEngine engine;

		/* live blocks by address; a lock guards them because devices report from their own threads */
		private readonly Dictionary<long, Allocation> liveBlocks = new Dictionary<long, Allocation>();

		/* allocations whose source line is not known yet (their line is still running) */
		private readonly List<Allocation> pending = new List<Allocation>();

		private int depth;
		private long numAllocations, numReleases;
		private readonly long cpuBytesAtStart;

		public MemLeakDetector(IComputationEngine engine)
		{
			this.engine = engine;
			this.cpuBytesAtStart = CpuMgr.AllocatedBytes;
			if (engine != null)
				engine.AttachProfiler(this);
		}

		public override bool QueryCaps(ProfilerCapabilities caps)
		{
			return caps == ProfilerCapabilities.LinenumberLevelProfiling ||
				caps == ProfilerCapabilities.DeviceLevelProfiling ||
				caps == ProfilerCapabilities.MemoryProfiling;
		}

		#region Profiling Hooks

		public override void ProfilingStart(out int id)
		{
			id = depth++;
		}

		/// <summary>
		/// The allocations made while the line ran (and not yet claimed by a line it called) are
		/// attributed to it.
		/// </summary>
		public override void ProfilingEnd(int id, CompiledProgram program, short lineNumber, int ip)
		{
			depth = id;
			var line = program == null ? "?" : string.Format("{0}.q:{1}", program.module_name, lineNumber);
			lock (liveBlocks)
			{
				foreach (var alloc in pending.Where(a => a.depth >= id))
					alloc.line = line;
				pending.RemoveAll(a => a.depth >= id);
			}
		}

		public override void CpuProfilingEndMemoryOperation(int id, CPUCommandTypes commandType, long memTransferBytes, IntPtr address, string transferName)
		{
			if ((commandType & CPUCommandTypes.Mask) == CPUCommandTypes.MemoryMgr)
				Record(transferName, (long)address, memTransferBytes);
		}

		public override void GpuProfilingEndMemoryOperation(int id, GPUCommandTypes commandType, DeviceStreamId streamId, long memTransferBytes, long address, string operationName, DependencyInfo[] dependencies)
		{
			if ((commandType & GPUCommandTypes.Mask) == GPUCommandTypes.MemoryMgr)
				Record(operationName, address, memTransferBytes);
		}

		/// <summary>
		/// The engines name their memory operations "mem_alloc..." and "mem_free...".
		/// </summary>
		private void Record(string name, long address, long bytes)
		{
			if (name == null)
				return;
			lock (liveBlocks)
			{
				if (name.StartsWith("mem_alloc"))
				{
					var alloc = new Allocation { bytes = bytes, name = name, depth = depth - 1, line = "(outside the program)" };
					liveBlocks[address] = alloc;
					if (depth > 0)
						pending.Add(alloc);
					numAllocations++;
				}
				else if (name.StartsWith("mem_free"))
				{
					liveBlocks.Remove(address);
					numReleases++;
				}
			}
		}

		#endregion

		/// <summary>
		/// Prints the blocks that are still allocated, grouped by the source line that allocated
		/// them.
		/// </summary>
		public void PrintReport()
		{
			if (engine != null)
				engine.Synchronize();

			long cpuBytes = CpuMgr.AllocatedBytes - cpuBytesAtStart;
			lock (liveBlocks)
			{
				Console.WriteLine();
				Console.WriteLine("Memory leak detection: {0} device allocations, {1} releases.", numAllocations, numReleases);
				if (cpuBytes > 0)
					Console.WriteLine("{0} bytes of CPU matrix memory allocated during the run were not released.", cpuBytes);
				if (liveBlocks.Count == 0)
				{
					if (cpuBytes <= 0)
						Console.WriteLine("No memory leaks detected.");
					return;
				}

				Console.WriteLine("{0} blocks ({1} bytes) were not released:", liveBlocks.Count, liveBlocks.Values.Sum(a => a.bytes));
				foreach (var group in liveBlocks.Values.GroupBy(a => a.line).OrderByDescending(g => g.Sum(a => a.bytes)))
					Console.WriteLine("  {0}: {1} blocks, {2} bytes ({3})", group.Key, group.Count(), group.Sum(a => a.bytes),
						string.Join(", ", group.Select(a => a.name).Distinct()));
			}
		}
	}
}
