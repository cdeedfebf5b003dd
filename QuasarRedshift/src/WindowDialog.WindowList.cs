/*
 * Shows the workspace's open documents in a multi-select list and lets the user activate, save or
 * close the selected ones. The constructor builds the widgets and adds one text column drawn by a
 * callback. It then fills the node store from the workspace and wires up the three buttons. Each
 * handler reads the selected nodes from column 0, acts through the workspace or the documents, and
 * queues a redraw so the bold marker follows the change.
 */
using System;
using Gtk;
using Quasar.Redshift.Core;
using System.Linq;
using Quasar.Redshift.GUI;

namespace Quasar.Redshift
{
	public partial class WindowDialog : Gtk.Dialog
	{
		public WindowDialog ()
		{
			this.Build ();

			this.lvWindows.SetNodeViewStore(typeof(WindowNode));
			this.lvWindows.Selection.Mode = SelectionMode.Multiple;
			var renderer = new CellRendererText ();
			var countColumn = new TreeViewColumn { Title = "Document" };
			countColumn.PackStart (renderer, true);
			// The callback finds the row's node again from the iterator's path on every draw, so
			// the bold state matches the active document at paint time. Index is shown one-based:
			// a document with Index 0 and Filetitle a.txt renders as "1. a.txt".
			countColumn.SetCellDataFunc (renderer, (TreeCellDataFunc)((column, cell, model, iter) => { 
			{
				var treePath = model.GetPath (iter);
				var node = (WindowNode)lvWindows.NodeStore.GetNode (treePath);
				var doc = (Document)node.document;
				var rt = cell as CellRendererText;
				// Casting both sides to object makes this a reference comparison, so only the
				// exact active instance is bolded.
				var markup = ((object)RedshiftCore.Workspace.ActiveDocument == (object)doc) ? "<b>{0}. {1}</b>" : "{0}. {1}";
				rt.Markup = string.Format(markup, doc.Index + 1, doc.Filetitle); 
			}}));
			this.lvWindows.AppendColumn(countColumn);

			this.FillListbox ();

			btActivate.Clicked += new EventHandler (btActivate_Clicked);
			btCloseWindows.Clicked += new EventHandler (btCloseWindows_Clicked);
			btSave.Clicked += new EventHandler (btSave_Clicked);
		}

		private void FillListbox ()
		{
			this.lvWindows.NodeStore.Clear ();

			foreach (var doc in RedshiftCore.Workspace.Documents) 
			{
				var node = new WindowNode(doc);
				this.lvWindows.NodeStore.AddNode(node);
				if ((object)doc == (object)RedshiftCore.Workspace.ActiveDocument)
				{
					// Selecting the node and then reading it back through Selection yields the
					// TreeIter that EnsureVisible needs to scroll the active row into view.
					this.lvWindows.NodeSelection.SelectNode(node);

					TreeIter iter;
					if (this.lvWindows.Selection.GetSelected(out iter))
					{
						this.lvWindows.EnsureVisible (iter);
					}
				}
			}
		}

		[GLib.ConnectBeforeAttribute]
		void btSave_Clicked (object sender, EventArgs e)
		{
			foreach (var doc in lvWindows.GetSelectedNodes<WeakRef<Document>> (0))	
				((Document)doc).Save ();

			lvWindows.QueueDraw ();
		}

		void btCloseWindows_Clicked (object sender, EventArgs e)
		{
			var activeDocs = lvWindows.GetSelectedNodes<WeakRef<Document>> (0).Select (x => (Document)x).ToArray ();
			RedshiftCore.Workspace.CloseMultipleDocuments (activeDocs);
			lvWindows.QueueDraw ();

			// Rebuilding the store drops the rows of closed documents and reselects whichever
			// document is now active.
			this.FillListbox ();
		}

		void btActivate_Clicked(object sender, EventArgs e)
		{
			foreach (var selectedNode in lvWindows.GetSelectedNodes<WeakRef<Document>> (0))
			{
				RedshiftCore.Workspace.ActiveDocument = (Document)selectedNode;	
				this.lvWindows.QueueDraw ();
				// Only the first selected node is activated; break stops after it, even when
				// several rows are selected.
				break;
			}
		}

		[TreeNode (ListOnly=true)]
		public class WindowNode : TreeNode {
			public WindowNode(Document doc) {
				this.document = (WeakRef<Document>)doc;
			}
			
			[TreeNodeValue (Column=0)]
			public WeakRef<Document> document;	
		}
	}
}
