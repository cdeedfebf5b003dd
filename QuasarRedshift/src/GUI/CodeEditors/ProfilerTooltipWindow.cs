using System;
using System.Text;
using Gtk;
using Quasar.Profiler;
using Misc = Quasar.Runtime.GUI.Misc;

namespace Quasar.Redshift.GUI.CodeEditors
{
	/// <summary>
	/// Tooltip of the profiling margin of the code listing: the time, call counts, occupancy and
	/// memory transfers that the profiler accumulated for one line of the listing.
	/// </summary>
	public class ProfilerTooltipWindow : SourceTooltipWindow
	{
		/// <summary>
		/// The line a tooltip describes: the per-line totals and the first host event of the line.
		/// </summary>
		public class Data
		{
			public readonly ExtendedProfiler profiler;
			public readonly ExtendedProfiler.ProgramProfileInformation info;
			public readonly int lineNumber;
			public readonly int hostEventId;

			public Data(ExtendedProfiler profiler, ExtendedProfiler.ProgramProfileInformation info, int lineNumber, int hostEventId)
			{
				this.profiler = profiler;
				this.info = info;
				this.lineNumber = lineNumber;
				this.hostEventId = hostEventId;
			}
		}

		public ProfilerTooltipWindow(Data data)
		{
			var d = data.info;
			int i = data.lineNumber;
			var sb = new StringBuilder();
			sb.AppendFormat("<b>Line {0}</b> (first host event #{1})\n", i, data.hostEventId);
			sb.AppendFormat("Calls: {0}, of which on the GPU: {1}\n", d.numCalls[i], d.gpuCalls[i]);
			sb.AppendFormat("CPU time: {0}\n", Misc.FormatTimeMSecs(d.timeElapsedCPU[i]));
			sb.AppendFormat("GPU time: {0}", Misc.FormatTimeMSecs(d.timeElapsedGPU[i]));
			if (d.gpuCalls[i] > 0)
				sb.AppendFormat("\nOccupancy: {0} - {1}", Misc.FormatPercentage(d.minOccupancy[i], true), Misc.FormatPercentage(d.maxOccupancy[i], true));
			AppendTransfer(sb, "CPU → GPU", d.transferBytesCPU2GPU[i], d.transferTimeCPU2GPU[i]);
			AppendTransfer(sb, "GPU → CPU", d.transferBytesGPU2CPU[i], d.transferTimeGPU2CPU[i]);
			AppendTransfer(sb, "GPU → GPU", d.transferBytesGPU2GPU[i], d.transferTimeGPU2GPU[i]);
			AppendTransfer(sb, "Peer → peer", d.transferBytesPeer2Peer[i], d.transferTimePeer2Peer[i]);

			Add(new Label { Markup = sb.ToString(), Xalign = 0 });
			ShowAll();
		}

		static void AppendTransfer(StringBuilder sb, string direction, long bytes, double msecs)
		{
			if (bytes > 0)
				sb.AppendFormat("\n{0}: {1} in {2}", direction, Misc.FormatBytes(bytes), Misc.FormatTimeMSecs(msecs));
		}
	}
}
