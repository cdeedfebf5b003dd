// Stands in for Mono.TextEditor.TooltipItem: what a tooltip provider found under the mouse.
namespace Mono.TextEditor
{
	/// <summary>An object to show in a tooltip and the text range it belongs to.</summary>
	public class TooltipItem
	{
		public TooltipItem(object item) : this(item, 0, 0)
		{
		}

		public TooltipItem(object item, int offset, int length)
		{
			Item = item;
			ItemSegment = new TextSegment(offset, length);
		}

		public object Item { get; set; }
		internal TextSegment ItemSegment { get; private set; }
	}
}
