namespace Quasar.Redshift.QuasarLink
{
	/// <summary>
	/// A column of device information (memory use, dirty state ...) that an
	/// <see cref="IDeviceDebugProvider"/> adds to the views of values.
	/// </summary>
	public class ValueDebugColumn
	{
		/// <summary>How the cells of the column are drawn.</summary>
		public enum RendererTypes
		{
			/// <summary>Markup text from <see cref="IDeviceDebugProvider.GetMarkupText"/>.</summary>
			Text,
			/// <summary>A renderer of the provider's own.</summary>
			Custom
		}

		/// <summary>The provider's number for the column.</summary>
		public int id;
		public bool isVisible;
		public string name;
		public string description;
		public RendererTypes rendererType;
	}
}
