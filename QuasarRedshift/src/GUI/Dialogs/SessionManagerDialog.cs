/*
 * Runs the session manager dialog. It lists RedshiftCore.Sessions as SessionNode rows, draws the
 * current session in bold, and lets the user create, duplicate, delete, rename and switch
 * sessions. Each button handler first changes the session collection and then mirrors that change
 * in the NodeStore; renaming instead goes through the editable cell and its Edited event.
 */
using System;
using System.IO;

using Gtk;
using System.Linq;

using Quasar.Redshift.Core;
using Quasar.Compiler;

using Quasar.Redshift.GUI.Managers;

namespace Quasar.Redshift.GUI.Dialogs
{
	public partial class SessionManagerDialog : Gtk.Dialog
	{
		[Gtk.TreeNode(ListOnly=true)]
		public class SessionNode : Gtk.TreeNode {

			[Gtk.TreeNodeValue(Column=0)]
			public string sessionName;

			/// <summary>
			/// Held through WeakRef; the constructor's assignment and the Session conversion below
			/// compile only because WeakRef&lt;Session&gt; converts implicitly to and from Session.
			/// </summary>
			protected WeakRef<Session> session;

			public SessionNode(Session session)
			{
				this.session = session;
				// An escaped copy of the name taken at creation time; the cell data function reads
				// the live Session.Name instead, so renames still show.
				this.sessionName = GLib.Markup.EscapeText(session.Name);
			}

			public static implicit operator Session(SessionNode n){
				return n.session;
			}
		}

		CellRendererText textRenderer;

		public SessionManagerDialog ()
		{
			// Build must come first because it creates lstSessions and the buttons used below, and
			// its ShowAll is why the checkbox is hidden afterwards.
			this.Build ();
			this.Icon = RedshiftCore.Resources.GetIcon ("Icon.SessionManager.png");

			textRenderer = new CellRendererText();
			textRenderer.Editable = true;
			textRenderer.Edited += textRenderer_Edited;

			GtkWorkarounds.SetNodeViewStore(lstSessions, typeof(SessionNode));
			var column = new TreeViewColumn();
			column.Title = "Session name";
			column.PackStart(textRenderer, true);
			// Each row is drawn from the Session itself, with the current session's escaped name
			// wrapped in bold markup; escaping keeps names containing < or & from breaking the
			// markup.
			column.SetCellDataFunc(textRenderer, (TreeViewColumn col, CellRenderer cell, TreeModel model, TreeIter iter) => {
				var path = model.GetPath(iter);
				var node = (SessionNode)lstSessions.NodeStore.GetNode(path);
				var renderer = cell as CellRendererText;
				bool isCurrent = RedshiftCore.Sessions.CurrentSession == (Session)node;
				renderer.Markup = string.Format(isCurrent ? "<b>{0}</b>" : "{0}",
				                                GLib.Markup.EscapeText(((Session)node).Name));
			});
			lstSessions.AppendColumn(column);


			foreach(var session in RedshiftCore.Sessions){
				var newNode = new SessionNode(session);
				lstSessions.NodeStore.AddNode(newNode);
				if(session == RedshiftCore.Sessions.CurrentSession)
					lstSessions.NodeSelection.SelectNode(newNode);
			}

			lstSessions.EnableSearch = true;
			lstSessions.SearchColumn = 0;
			// GTK treats a false return as a match, hence the negation: a row matches when its
			// name starts with the typed key, case-sensitively.
			lstSessions.SearchEqualFunc = (TreeModel model, int col, string key, TreeIter iter) => {
				var name = (string)model.GetValue(iter, 0);
				return !name.StartsWith(key);
			};

			btDelete.Clicked += btDelete_Clicked;
			btDuplicate.Clicked += btDuplicate_Clicked;
			btNewSession.Clicked += btNewSession_Clicked;
			btRename.Clicked += btRename_Clicked;
			btSwitchTo.Clicked += btSwitchTo_Clicked;
			this.chkRestoreLastSession.Visible = false;

			lstSessions.RowActivated += btSwitchTo_Clicked;
		}

		void textRenderer_Edited (object o, EditedArgs args)
		{
			var node = (SessionNode) lstSessions.NodeStore.GetNode(new TreePath(args.Path));
			((Session)node).Name = args.NewText;
		}

		void btSwitchTo_Clicked (object sender, EventArgs e)
		{
			// The watch cursor shows while switching; finally restores the arrow even on the early
			// return or if setting CurrentSession throws.
			GdkWindow.Cursor = new Gdk.Cursor(Gdk.CursorType.Watch);
			try{
				if (SelectedSession == null || SelectedSession == RedshiftCore.Sessions.CurrentSession) return;
				RedshiftCore.Sessions.CurrentSession = SelectedSession;
				// Redraws the rows so the bold marking moves to the new current session.
				lstSessions.QueueDraw();
			}finally{
				GdkWindow.Cursor = new Gdk.Cursor(Gdk.CursorType.Arrow);
			}
		}

		void btRename_Clicked (object sender, EventArgs e)
		{
			Gtk.TreeIter iter;
			if(lstSessions.Selection.GetSelected(out iter))
			{
				var path = lstSessions.Model.GetPath(iter);
				// Passing true starts editing the name cell; committing the edit raises Edited,
				// which renames the session.
				lstSessions.SetCursorOnCell(path, lstSessions.Columns[0], textRenderer, true);
			}
		}

		void btNewSession_Clicked (object sender, EventArgs e)
		{
			var newSession = RedshiftCore.Sessions.CreateNew();
			var node = new SessionNode (newSession);
			lstSessions.NodeStore.AddNode(node);
			lstSessions.NodeSelection.SelectNode(node);
		}

		void btDuplicate_Clicked (object sender, EventArgs e)
		{
			if (SelectedSession == null) return;
			var newSession = RedshiftCore.Sessions.Duplicate(SelectedSession);
			var node = new SessionNode (newSession);
			lstSessions.NodeStore.AddNode(node);
			lstSessions.NodeSelection.SelectNode(node);
		}

		void btDelete_Clicked (object sender, EventArgs e)
		{
			if (SelectedSession == null) return;
			// Refuses to delete the last remaining session: with one session Count() is 1, so an
			// error is shown instead.
			if(RedshiftCore.Sessions.Count() <= 1){
				RedshiftCore.System.ShowErrorMsg("Delete session", "Cannot delete the main session!", this);
				return;
			}
			if(RedshiftCore.System.ConfirmWithDialog(string.Format("Are you sure you want to delete session '{0}'?", SelectedSession.Name),
			                                      this.Title, this)) {
				RedshiftCore.Sessions.Delete(SelectedSession);
				lstSessions.NodeStore.RemoveNode(lstSessions.NodeSelection.SelectedNode);
			}
		}

		Session SelectedSession {
			get {
				var node = (SessionNode) lstSessions.NodeSelection.SelectedNode;
				// The null check comes before the implicit conversion, which would dereference a
				// null node.
				if (node != null)
					return node;
				else
					return null;
			}
		}


	}
}
