using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

using Quasar.Interpreter;

namespace Quasar.Profiler
{
	/// <summary>
	/// Profiler of the tuning runs (--tune, cloud tuning in the IDE): records the program like the
	/// ExtendedProfiler and summarizes, per kernel function and launch configuration, the number of
	/// launches and their duration, marking the fastest block size of each kernel.
	/// </summary>
	public class AutoTuner : ExtendedProfiler
	{
		private readonly string programName;

		private sealed class LaunchStatistics
		{
			public string moduleName, kernelName, device, blockSize;
			public int count;
			public long totalTicks;

			public double AverageMs
			{
				get { return TimeSpan.FromTicks(totalTicks).TotalMilliseconds / count; }
			}
		}

		public AutoTuner(DirectInterpreter interpreter) : base(interpreter.Engine)
		{
			this.programName = interpreter.Program != null ? interpreter.Program.module_name : string.Empty;
		}

		/// <summary>
		/// Writes the tuning report (CSV) to a file.
		/// </summary>
		public void PrintReport(string fileName)
		{
			using (var stream = File.Create(fileName))
				PrintReport(stream);
		}

		/// <summary>
		/// Writes the tuning report (CSV) to a stream, which stays open.
		/// </summary>
		public void PrintReport(Stream stream)
		{
			if (computationEngine != null)
				computationEngine.Synchronize();

			var stats = new Dictionary<string, LaunchStatistics>();
			lock (gpuTimelineData)
				foreach (var evt in gpuTimelineData.Where(e => (e.commandType & GPUCommandTypes.Mask) == GPUCommandTypes.KernelLaunch))
					Add(stats, "GPU", evt.moduleName, evt.kernelName, evt.launchDims, evt.duration);
			lock (cpuTimelineData)
				foreach (var evt in cpuTimelineData.Where(e => (e.commandType & CPUCommandTypes.Mask) == CPUCommandTypes.KernelLaunch))
					Add(stats, "CPU", evt.moduleName, evt.kernelName, evt.launchDims, evt.duration);

			using (var writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, true))
			{
				writer.WriteLine("# tuning report of {0}, engine {1}", programName, computationEngine != null ? computationEngine.Name : "-");
				writer.WriteLine("device;module;kernel;block size;launches;total time (ms);average time (ms);fastest");
				foreach (var kernel in stats.Values.GroupBy(s => s.device + ";" + s.moduleName + ";" + s.kernelName).OrderBy(g => g.Key))
				{
					var fastest = kernel.OrderBy(s => s.AverageMs).First();
					foreach (var s in kernel.OrderBy(s => s.blockSize))
						writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0};{1};{2};{3};{4};{5:F4};{6:F4};{7}",
							s.device, s.moduleName, s.kernelName, s.blockSize, s.count,
							TimeSpan.FromTicks(s.totalTicks).TotalMilliseconds, s.AverageMs, s == fastest ? "yes" : "no"));
				}
			}
		}

		/// <summary>
		/// The block size is given by the last three launch dimensions (grid dimensions first).
		/// </summary>
		private static void Add(Dictionary<string, LaunchStatistics> stats, string device, string moduleName, string kernelName, int[] launchDims, long duration)
		{
			var blockSize = launchDims != null && launchDims.Length >= 6
				? string.Join("x", launchDims.Skip(3).Take(3))
				: "-";
			var key = string.Join(";", device, moduleName, kernelName, blockSize);
			LaunchStatistics s;
			if (!stats.TryGetValue(key, out s))
				stats[key] = s = new LaunchStatistics { device = device, moduleName = moduleName, kernelName = kernelName, blockSize = blockSize };
			s.count++;
			s.totalTicks += duration;
		}
	}
}
