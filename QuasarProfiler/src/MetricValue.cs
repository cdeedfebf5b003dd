namespace Quasar.Profiler
{
	/// <summary>
	/// One measured kernel metric: its value (double, ulong or long, following kind) and the
	/// descriptions that CUPTI gives for it.
	/// </summary>
	public struct MetricValue
	{
		public CUPTI.CUptiMetricValueKind kind;
		public string shortDescription;
		public string longDescription;
		public object value;

		public override string ToString()
		{
			return string.Format("{0} = {1}", shortDescription, value);
		}
	}
}
