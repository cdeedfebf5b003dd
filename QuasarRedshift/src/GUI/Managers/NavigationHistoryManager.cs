/*
 * Records the editor positions the user visits and lets them step back and forward or jump through
 * a menu of the last 16. SaveCurrent appends the active document's file and line and drops any
 * forward entries, but if that exact entry already exists it only moves the cursor to it.
 * NavigateTo opens an entry's document with saving suppressed, so the jump itself is not recorded.
 * Every change raises OnHistoryChanged, which the back and forward actions and the menu use to
 * update themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Gtk;
using Quasar.Redshift.Core;
using Quasar.Redshift.GUI.Actions;

namespace Quasar.Redshift.GUI.Managers
{
	public class NavigationHistoryManager
	{
		public struct NavigationEntry
		{
			public string fileName;
			public int lineNumber;
		}
		
		/// <summary>
		/// After an append this equals Count, one past the newest entry; going back decrements
		/// first, so the first step back opens the newest entry.
		/// </summary>
		int position = 0;
		List<NavigationEntry> items = new List<NavigationEntry> ();
		/// <summary>
		/// Set while NavigateTo opens a document, so SaveCurrent ignores the location change that
		/// the open causes.
		/// </summary>
		bool preventSaveCurrent = false;
		Menu menu;
		
		void AdjustItems (int n, int index) 
		{
			// A menu slot becomes a history index by adding the number of entries older than the
			// last n. For example, with 20 entries and n of 16, slot 0 refers to entry 4.
			index += Math.Max (0, this.items.Count - n);
			if (index >= 0 && index < this.items.Count) {
				this.position = index;
				var item = this.items [this.position];
				this.NavigateTo (item);
				
				if (OnHistoryChanged != null)
					OnHistoryChanged (this, EventArgs.Empty);					
			}
		}
		
		/// <summary>
		/// Returns a copy of the last n items
		/// </summary>
		/// <param name="n">
		/// A <see cref="System.Int32"/>
		/// </param>
		/// <returns>
		/// A <see cref="NavigationEntry"/>
		/// </returns>
		NavigationEntry[] GetLast (int n)
		{
			// When there are fewer than n entries, all of them are returned.
			return this.items.Skip (Math.Max (0, this.items.Count - n)).ToArray ();
		}
		
		int Position {
			get {
				return position;
			}
		}
		
		int Count {
			get {
				return items.Count;
			}
		}
		
		public Gtk.Menu GetMenu ()
		{
			if (menu != null)
				return menu;
			
			menu = new Menu ();
			
			// Sixteen fixed items are created on the first call, and later calls return the same
			// cached menu.
			var items = new MenuItem [16];
			for (int i = 0; i < items.Length; i++) {
				// Copied on each iteration so that every handler captures its own slot number.
				var index = i;
				var mi = new MenuItem ("Location #" + (i + 1));
				menu.Append (mi);
				items [i] = mi;
				mi.Activated += delegate {
					AdjustItems (items.Length, index);
				};
			}
			
			// Relabels the items on each change: slots past the end are hidden, the current entry
			// is shown in bold, and the others show file name and line.
			this.OnHistoryChanged += delegate {
				var last = RedshiftCore.NavigationHistory.GetLast (items.Length);
				for (int i = 0; i < items.Length; i++) {
					bool active = i < last.Length;
					bool current = i + Math.Max (0, RedshiftCore.NavigationHistory.Count - items.Length) == RedshiftCore.NavigationHistory.Position;
					
					items[i].Visible = active;
					if (!active) {
						items[i].SetMarkup ("--");
					} else if (current) {
						items[i].SetMarkup (string.Format ("<b>{0} line {1}</b>", Path.GetFileName (last [i].fileName), last[i].lineNumber));	
					} else {
						items[i].SetMarkup (string.Format ("{0} line {1}", Path.GetFileName (last [i].fileName), last[i].lineNumber));
					}
				}
			};
			
			return menu;
		}
		
		public void Clear ()
		{
			this.items.Clear ();
			this.position = 0;
		}

		public void SaveCurrent ()
		{
			var doc = RedshiftCore.Workspace.ActiveDocument;
			if (doc == null || doc.CurrentLineNumber == 0 || preventSaveCurrent)
				return;
			
			var n = new NavigationEntry () { fileName = doc.Filename, lineNumber = doc.CurrentLineNumber };
			// NavigationEntry is a struct, so IndexOf matches entries by file name and line value.
			var currentIndex = items.IndexOf (n);
			
			if (currentIndex < 0) {
				// Entries from position onward are dropped before appending, much like a browser's
				// history after going back.
				if (items.Count > this.position) {
					this.items.RemoveRange  (this.position, this.items.Count - this.position);
				}
				
				this.items.Add (n);
				++this.position;
			}
			else {
				// Revisiting a known location only moves the cursor; the list is not reordered.
				this.position = currentIndex;
			}
			
			if (OnHistoryChanged != null)
				OnHistoryChanged (this, EventArgs.Empty);
		}
		
		void NavigateTo (NavigationEntry entry)
		{
			try {
				this.preventSaveCurrent = true;
				// HandleMessageLoop runs while the flag is still set, so events caused by opening
				// the document are handled without being recorded.
				RedshiftCore.Workspace.OpenDocument (entry.fileName, entry.lineNumber, false);
				RuntimeSystem.HandleMessageLoop(false);
			}
			finally {
				this.preventSaveCurrent = false;
			}
		}
		
		#region Actions
		
		public class NavigateBack : IActionHandler
		{
			public void Initialize ()
			{
				RedshiftCore.Actions.Edit.PreviousLocation.Activated += new EventHandler (Activated);
				RedshiftCore.NavigationHistory.OnHistoryChanged += new EventHandler (Update);
				
				Update (null, EventArgs.Empty);
			}

			public void Uninitialize ()
			{
				RedshiftCore.Actions.Edit.PreviousLocation.Activated -= new EventHandler (Activated);
				RedshiftCore.NavigationHistory.OnHistoryChanged -= new EventHandler (Update);
			}
			
			void Activated (object sender, EventArgs e)
			{
				RedshiftCore.NavigationHistory._NavigateBack ();
			}
			
			void Update (object sender, EventArgs e)
			{
				// Back is enabled whenever position is above zero.
				RedshiftCore.Actions.Edit.PreviousLocation.Sensitive = RedshiftCore.NavigationHistory.position > 0;
			}
		}
		
		void _NavigateBack ()
		{
			if (position <= 0)
				return;
			
			var item = items [--position];
			NavigateTo (item);
			if (OnHistoryChanged != null)
				OnHistoryChanged (this, EventArgs.Empty);
		}
		
		void _NavigateForward ()
		{
			// Forward needs an entry after the current position.
			if (position + 1 >= items.Count)
				return;

			var item = items [++position];
			NavigateTo (item);
			if (OnHistoryChanged != null)
				OnHistoryChanged (this, EventArgs.Empty);
		}
		
		public class NavigateForward : IActionHandler
		{
			public void Initialize ()
			{
				RedshiftCore.Actions.Edit.NextLocation.Activated += new EventHandler (Activated);
				RedshiftCore.NavigationHistory.OnHistoryChanged += new EventHandler (Update); 
				
				Update (null, EventArgs.Empty);
			}

			public void Uninitialize ()
			{
				RedshiftCore.Actions.Edit.NextLocation.Activated -= new EventHandler (Activated);
				RedshiftCore.NavigationHistory.OnHistoryChanged -= new EventHandler (Update);
			}
			
			void Activated (object sender, EventArgs e)
			{
				RedshiftCore.NavigationHistory._NavigateForward ();
			}
			
			void Update (object sender, EventArgs e)
			{
				RedshiftCore.Actions.Edit.NextLocation.Sensitive = RedshiftCore.NavigationHistory.position + 1 < RedshiftCore.NavigationHistory.items.Count;
			}
		}
		
		#endregion
		
		#region Events
		
		/// <summary>
		/// Private, so only this class and its nested action handlers can subscribe.
		/// </summary>
		event EventHandler OnHistoryChanged;
		
		#endregion
	}
}
