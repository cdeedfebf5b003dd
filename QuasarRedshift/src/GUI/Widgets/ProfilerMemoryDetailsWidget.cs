using Gtk;
using Mono.Unix;

namespace Quasar.Redshift.GUI.Widgets
{
	/// <summary>
	/// The layout of the memory profiler page: the memory map (MemLayout) beside the table of
	/// allocation hot spots, above the memory usage timeline. The page puts its drawing widgets
	/// into the two frames and fills the tree view.
	/// </summary>
	public class ProfilerMemoryDetailsWidget : Bin
	{
		readonly VPaned vpaned = new VPaned();

		/// <summary>
		/// The frame that holds the drawing of the memory blocks.
		/// </summary>
		public Frame MemLayout { get; } = new Frame(Catalog.GetString("Memory layout"));

		/// <summary>
		/// The frame that holds the memory usage over time.
		/// </summary>
		public Frame Timeline { get; } = new Frame(Catalog.GetString("Memory usage"));

		/// <summary>
		/// The allocation hot spots (source lines with their allocations).
		/// </summary>
		public TreeView Hotspots { get; } = new TreeView();

		public ProfilerMemoryDetailsWidget()
		{
			var scrolled = new ScrolledWindow { ShadowType = ShadowType.In };
			scrolled.Add(Hotspots);
			var hpaned = new HPaned();
			hpaned.Pack1(MemLayout, true, true);
			hpaned.Pack2(scrolled, false, true);
			Timeline.HeightRequest = 120;
			vpaned.Pack1(hpaned, true, true);
			vpaned.Pack2(Timeline, false, true);
			Add(vpaned);
		}

		protected override void OnSizeRequested(ref Requisition requisition)
		{
			requisition = vpaned.SizeRequest();
		}

		protected override void OnSizeAllocated(Gdk.Rectangle allocation)
		{
			base.OnSizeAllocated(allocation);
			vpaned.SizeAllocate(allocation);
		}
	}
}
