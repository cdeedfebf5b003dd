namespace Quasar.Profiler
{
	/// <summary>
	/// A metric chosen by the user by name, with the kind its value is shown as.
	/// </summary>
	public class CustomMetric
	{
		public string name;
		public CUPTI.CUptiMetricValueKind kind;

		public CustomMetric(string name, CUPTI.CUptiMetricValueKind kind)
		{
			this.name = name;
			this.kind = kind;
		}
	}
}
