using Gdk;
using Gtk;

namespace Quasar.Redshift.GUI.Widgets
{
	/// <summary>
	/// A notebook whose tabs can be reordered by dragging them with the first mouse button. It
	/// also finds the tab under a screen position, so owners can tell clicks on the tab strip from
	/// clicks in the page body.
	/// </summary>
	public class DragNotebook : Notebook
	{
		int dragPage = -1;
		bool dragging;

		public DragNotebook()
		{
			Events |= EventMask.ButtonPressMask | EventMask.ButtonReleaseMask | EventMask.PointerMotionMask;
		}

		/// <summary>
		/// Returns the index of the page whose tab label contains the given root-window position,
		/// or -1 when the position is not on a tab.
		/// </summary>
		public int FindTabAtPosition(double xRoot, double yRoot)
		{
			for (int i = 0; i < NPages; i++)
			{
				Widget tab = GetTabLabel(GetNthPage(i));
				if (tab == null || !tab.IsMapped || tab.ParentWindow == null)
					continue;

				int x, y;
				tab.ParentWindow.GetOrigin(out x, out y);
				Rectangle area = tab.Allocation;
				if (xRoot >= x + area.X && xRoot < x + area.X + area.Width &&
				    yRoot >= y + area.Y && yRoot < y + area.Y + area.Height)
					return i;
			}
			return -1;
		}

		/// <summary>
		/// Ends a tab drag in progress, if any, and restores the pointer.
		/// </summary>
		public void LeaveDragMode(uint time)
		{
			if (dragging && GdkWindow != null)
				GdkWindow.Cursor = null;
			dragging = false;
			dragPage = -1;
		}

		protected override bool OnButtonPressEvent(EventButton evnt)
		{
			if (evnt.Button == 1 && evnt.Type == EventType.ButtonPress)
				dragPage = FindTabAtPosition(evnt.XRoot, evnt.YRoot);
			return base.OnButtonPressEvent(evnt);
		}

		protected override bool OnMotionNotifyEvent(EventMotion evnt)
		{
			if (dragPage >= 0 && (evnt.State & ModifierType.Button1Mask) != 0)
			{
				int target = FindTabAtPosition(evnt.XRoot, evnt.YRoot);
				if (target >= 0 && target != dragPage)
				{
					if (!dragging && GdkWindow != null)
						GdkWindow.Cursor = new Cursor(CursorType.Fleur);
					dragging = true;
					ReorderChild(GetNthPage(dragPage), target);
					dragPage = target;
				}
			}
			return base.OnMotionNotifyEvent(evnt);
		}

		protected override bool OnButtonReleaseEvent(EventButton evnt)
		{
			LeaveDragMode(evnt.Time);
			return base.OnButtonReleaseEvent(evnt);
		}
	}
}
