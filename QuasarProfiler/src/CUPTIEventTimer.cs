using Quasar.Computations;

namespace Quasar.Profiler
{
	/// <summary>
	/// Event timer on the CUPTI clock, so that host events and CUPTI activity records share one
	/// time base. Ticks are 100 ns units counted from the CUPTI timestamp given at creation.
	/// </summary>
	public class CUPTIEventTimer : QEventTimer
	{
		private ulong startTimestamp;

		public CUPTIEventTimer(ulong startTimestamp)
		{
			this.startTimestamp = startTimestamp;
		}

		/// <summary>
		/// Restarts the count at the current CUPTI timestamp.
		/// </summary>
		public override void StartClock()
		{
			startTimestamp = Now();
		}

		public override long GetElapsedTicks()
		{
			return (long) (Now() - startTimestamp) / 100;
		}

		private static ulong Now()
		{
			ulong timestamp = 0;
			ProfilerUtils.Verify(CUPTI.CUptiActivity.CuptiGetTimestamp(ref timestamp));
			return timestamp;
		}
	}
}
