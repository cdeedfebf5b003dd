/*
 * Exposes a flat GTK list model with a fixed number of rows and stores no row data. Each iterator
 * carries its row index in UserData, so GetIter, GetPath and IterNext only convert between paths,
 * indices and iterators. Every child or parent query reports that none exist.
 */
using System;
using Gtk;

namespace Quasar.Redshift.GUI
{
	public class LargeTableModel : GLib.Object, Gtk.TreeModelImplementor
	{
		public LargeTableModel (int rowCount, int columnCount)
		{
			this.NRows = rowCount;
			this.NColumns = columnCount;
		}
		
		public int NColumns {
			get;
		}
		
		public int NRows {
			get;
		}
		
		public Gtk.TreeModelFlags Flags {
			get {
				return Gtk.TreeModelFlags.ItersPersist | Gtk.TreeModelFlags.ListOnly;
			}
		}
		
		public GLib.GType GetColumnType (int index)
		{
			// Column 0 is the integer row index, and every other column is typed as a string.
			return (index == 0) ? GLib.GType.Int : GLib.GType.String;
		}
		
		private bool GetIterByIndex (out TreeIter iter, int index)
		{
			// An out-of-range index yields TreeIter.Zero and false, which also makes IterNext stop
			// after the last row.
			if (index < 0 || index >= NRows) {
				iter = Gtk.TreeIter.Zero;
				return false;
			}
			// The index is stored in the pointer field itself and no memory is allocated, so
			// iterators stay valid for the model's lifetime, as the ItersPersist flag declares.
			iter = new TreeIter {
				UserData = new IntPtr (index)
			};
			return true;
		}
		
		public bool GetIter (out TreeIter iter, TreePath path)
		{
			// Only the first index is used because the model is a flat list.
			int index = path.Indices[0];
			return GetIterByIndex (out iter, index);
		}
		
		/// <summary>
		/// Column 0 holds the row index; the other columns hold no data of their own (empty
		/// strings), since the views draw their cells from the underlying value.
		/// </summary>
		public void GetValue (TreeIter iter, int column, ref GLib.Value value)
		{
			value = column == 0 ? new GLib.Value (iter.UserData.ToInt32 ()) : new GLib.Value (string.Empty);
		}
		
		public TreePath GetPath (TreeIter iter)
		{
			return new TreePath (new [] { iter.UserData.ToInt32 () });
		}
		
		public bool IterChildren (out TreeIter iter, TreeIter parent)
		{
			iter = TreeIter.Zero;
			return false;
		}
		
		public bool IterHasChild (TreeIter iter)
		{
			return false;
		}
		
		public int IterNChildren (TreeIter iter)
		{
			return 0;
		}
		
		/// <summary>
		/// This overload is the root query, so it returns the number of top-level rows.
		/// </summary>
		public int IterNChildren ()
		{
			return NRows;
		}
		
		public bool IterNext (ref TreeIter iter)
		{
			int index = iter.UserData.ToInt32 () + 1;
			return GetIterByIndex (out iter, index);
		}

		public bool IterNthChild (out TreeIter iter, TreeIter parent, int n)
		{
			iter = TreeIter.Zero;
			return false;
		}
		
		public bool IterParent (out TreeIter iter, TreeIter child)
		{
			iter = TreeIter.Zero;
			return false;
		}
		
		/// <summary>
		/// No per-row resources exist, so reference counting has nothing to do.
		/// </summary>
		public void RefNode (TreeIter iter) {}
		
		public void UnrefNode (TreeIter iter) {}
		
	}
}
