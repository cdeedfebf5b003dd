namespace Quasar.Redshift.GUI.Visualization
{
	/// <summary>
	/// The views of the variable watch pad; the values are those of its view radio actions.
	/// </summary>
	public enum VisualizerTypes
	{
		Default = 0,
		Image = 1,
		Plot = 2
	}
}
