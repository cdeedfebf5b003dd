using System;
using Gtk;

namespace Stetic
{
	/// <summary>
	/// Gives a Gtk.Bin subclass built by a Build() method the size of its single child, and adds
	/// the accelerators of its UIManager to the toplevel window once the child is realized.
	/// </summary>
	internal class BinContainer
	{
		Widget child;
		UIManager uiManager;

		/// <summary>
		/// Makes the bin follow the size of the child that is added to it later.
		/// </summary>
		public static BinContainer Attach(Bin bin)
		{
			var container = new BinContainer();
			bin.SizeRequested += container.OnSizeRequested;
			bin.SizeAllocated += container.OnSizeAllocated;
			bin.Added += container.OnAdded;
			return container;
		}

		/// <summary>
		/// Registers the UI manager whose accelerator group is added to the window that holds the
		/// child.
		/// </summary>
		public void SetUiManager(UIManager manager)
		{
			uiManager = manager;
			if (child != null)
				child.Realized += OnRealized;
		}

		void OnSizeRequested(object sender, SizeRequestedArgs args)
		{
			if (child != null)
				args.Requisition = child.SizeRequest();
		}

		void OnSizeAllocated(object sender, SizeAllocatedArgs args)
		{
			if (child != null)
				child.Allocation = args.Allocation;
		}

		void OnAdded(object sender, AddedArgs args)
		{
			child = args.Widget;
		}

		void OnRealized(object sender, EventArgs args)
		{
			var window = child.Toplevel as Window;
			if (uiManager != null && window != null)
			{
				window.AddAccelGroup(uiManager.AccelGroup);
				uiManager = null;
			}
		}
	}
}
