using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using Quasar.Compiler;
using Quasar.Computations;

namespace Quasar.Profiler
{
	/// <summary>
	/// Execution time profiler of the command line (--profile without an output file): sums the
	/// time spent per source line and per kernel or library function, and prints the most
	/// expensive ones to the console.
	/// </summary>
	public class CmdLineProfiler : ProfilerBase
	{
		/* number of lines and functions that the report lists */
		private const int ReportLength = 20;

		private sealed class Entry
		{
			public string name;
			public string codeLine;
			public long count;
			public long ticks;
		}

		private readonly IComputationEngine engine;
		private readonly Stopwatch stopwatch = Stopwatch.StartNew();

		/* start times of the lines being executed (nested for function calls) */
		private readonly Stack<long> lineStarts = new Stack<long>();

		/* start times of the device commands, indexed by their id */
		private readonly List<long> commandStarts = new List<long>();

		private readonly Dictionary<string, Entry> lines = new Dictionary<string, Entry>();
		private readonly Dictionary<string, Entry> functions = new Dictionary<string, Entry>();

		/// <summary>
		/// Attaches the profiler to the engine, so that kernel launches and library calls are
		/// reported to it.
		/// </summary>
		public CmdLineProfiler(IComputationEngine engine)
		{
			this.engine = engine;
			if (engine != null)
				engine.AttachProfiler(this);
		}

		public override long Ticks()
		{
			return stopwatch.Elapsed.Ticks;
		}

		public override bool QueryCaps(ProfilerCapabilities caps)
		{
			return caps == ProfilerCapabilities.LinenumberLevelProfiling || caps == ProfilerCapabilities.DeviceLevelProfiling;
		}

		#region Profiling Hooks

		/// <summary>
		/// The id is the nesting depth; ProfilingEnd closes every line started after it.
		/// </summary>
		public override void ProfilingStart(out int id)
		{
			id = lineStarts.Count;
			lineStarts.Push(Ticks());
		}

		public override void ProfilingEnd(int id, CompiledProgram program, short lineNumber, int ip)
		{
			long start = 0;
			while (lineStarts.Count > id)
				start = lineStarts.Pop();
			if (program == null)
				return;

			var key = string.Format("{0}.q:{1}", program.module_name, lineNumber);
			Entry entry;
			if (!lines.TryGetValue(key, out entry))
			{
				string code;
				try
				{
					code = program.GetCodeLine(new LineNumberRange(lineNumber, lineNumber));
				}
				catch (Exception)
				{
					// the source of the module is not available
					code = null;
				}
				lines[key] = entry = new Entry { name = key, codeLine = code };
			}
			entry.count++;
			entry.ticks += Ticks() - start;
		}

		public override void CpuProfilingStart(out int id)
		{
			id = StartCommand();
		}

		public override void GpuProfilingStart(out int id)
		{
			id = StartCommand();
		}

		public override void CpuProfilingEndKernelLaunch(int id, CPUCommandTypes commandType, int nThreads, int[] launchDims, string moduleName, string kernelName)
		{
			EndCommand(id, moduleName, kernelName);
		}

		public override void CpuProfilingEndCallOperation(int id, CPUCommandTypes commandType, string moduleName, string functionName)
		{
			EndCommand(id, moduleName, functionName);
		}

		public override void GpuProfilingEndKernelLaunch(int id, GPUCommandTypes commandType, DeviceStreamId streamId, int sharedMemBytes, int[] launchDims, bool threeDims, float occupancy, string moduleName, string kernelName, DependencyInfo[] dependencies)
		{
			EndCommand(id, moduleName, kernelName);
		}

		private int StartCommand()
		{
			lock (commandStarts)
			{
				commandStarts.Add(Ticks());
				return commandStarts.Count - 1;
			}
		}

		/// <summary>
		/// Commands may end on other threads than the interpreter's, hence the lock.
		/// </summary>
		private void EndCommand(int id, string moduleName, string name)
		{
			lock (commandStarts)
			{
				if (id < 0 || id >= commandStarts.Count)
					return;
				var key = string.IsNullOrEmpty(moduleName) ? name : moduleName + "::" + name;
				Entry entry;
				if (!functions.TryGetValue(key, out entry))
					functions[key] = entry = new Entry { name = key };
				entry.count++;
				entry.ticks += Ticks() - commandStarts[id];
			}
		}

		#endregion

		/// <summary>
		/// Prints the source lines and the functions that took the most time.
		/// </summary>
		public void PrintReport()
		{
			if (engine != null)
				engine.Synchronize();

			Console.WriteLine();
			Console.WriteLine("Profiling report (total time: {0:F3} ms)", TimeSpan.FromTicks(Ticks()).TotalMilliseconds);
			PrintTable("Source lines (including the functions they call)", lines.Values, true);
			lock (commandStarts)
				PrintTable("Kernels and library functions", functions.Values, false);
		}

		private static void PrintTable(string title, IEnumerable<Entry> entries, bool withCode)
		{
			var sorted = entries.OrderByDescending(e => e.ticks).Take(ReportLength).ToList();
			Console.WriteLine();
			Console.WriteLine(title + ":");
			if (sorted.Count == 0)
			{
				Console.WriteLine("  (none)");
				return;
			}
			Console.WriteLine("  {0,12} {1,8} {2,12}  {3}", "time (ms)", "count", "avg (ms)", "name");
			foreach (var e in sorted)
			{
				double ms = TimeSpan.FromTicks(e.ticks).TotalMilliseconds;
				Console.WriteLine("  {0,12:F3} {1,8} {2,12:F4}  {3}{4}", ms, e.count, ms / e.count, e.name,
					withCode && !string.IsNullOrEmpty(e.codeLine) ? "  " + e.codeLine.Trim() : "");
			}
		}
	}
}
