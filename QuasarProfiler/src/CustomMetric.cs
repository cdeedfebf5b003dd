namespace Quasar.Profiler
{
	/// <summary>
	/// A metric chosen by the user by name, with the kind its value is shown as.
	/// </summary>
	public class CustomMetric
	{
		public string name;
		/// <summary>
		/// "utilization", "percentage", "throughput", "integer", or empty for the metric's own kind.
		/// </summary>
		public string kind;

		public CustomMetric(string name, string kind)
		{
			this.name = name;
			this.kind = kind;
		}
	}
}
