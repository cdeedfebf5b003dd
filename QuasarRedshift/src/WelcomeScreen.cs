/*
 * Runs the startup dialog that offers four ways to begin: create from a template, reopen a recent
 * file, browse tutorials and samples, or read PDF documentation. The dialog has one tree store,
 * and each radio button's Toggled handler clears and refills it from its own source. Each row is a
 * MyTreeNode, which the cell data functions read to draw the icon, name and description.
 * Activating a row or pressing OK sends the selected node's path to the matching workspace or
 * system action, and the dialog closes itself once a document is created or opened. On destroy it
 * saves the "show at startup" checkbox, but only if the value changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Gtk;

using Mono.Unix;

using Quasar.Redshift;
using Quasar.Redshift.Core;
using Quasar.Redshift.GUI;
using GWidget = Gtk.Widget;

namespace Quasar.Redshift
{
	public class WelcomeScreen : Dialog
	{
		/// <summary>
		/// The store has a single MyTreeNode column. It is shared by every mode and refilled from
		/// scratch on each radio toggle.
		/// </summary>
		TreeStore items;
		/// <summary>
		/// Configuration key holding a bool. It is read into the checkbox at construction and
		/// written back in OnDestroyed.
		/// </summary>
		const string showWelcomScreenKey = "ENVIRONMENT_SHOWWELCOMESCREEN";

		private VBox vbox2;
		private Label lblWelcomeMessage;
		private HBox hbox1;
		private RadioButton rbCreateNew;
		private RadioButton rbOpenExisting;
		private RadioButton rbViewTutorials;
		private RadioButton rbViewDocs;
		private Label lblActions;
		private ScrolledWindow scrolledwindow;
		private TreeView tvContent;
		private HBox hbox2;
		private CheckButton chkShowWelcomeScreen;
		private Table table1;
		private Button btClose;
		private Button btOK;
		private Button btOpenOther;
		private Button button91;

		public WelcomeScreen ()
		{
			// Build must run first: it creates every widget used below, and the window properties
			// set next override the ones it assigns.
			Build ();

			// Setup window properties
			SkipTaskbarHint = true;
			Icon = RedshiftCore.Resources.GetIcon("Redshift.png");
			WindowPosition = WindowPosition.CenterAlways;
			// Registers the file-type icons under their resource names, so a node's stockIcon
			// string such as "Icon.PDF.png" resolves as a stock id.
			IconFactory icons = new IconFactory ();
			icons.Add ("Icon.QuasarFile.png", new IconSet (RedshiftCore.Resources.GetIcon("Icon.QuasarFile.png")));
			icons.Add ("Icon.CppFile.png", new IconSet (RedshiftCore.Resources.GetIcon("Icon.CppFile.png")));
			icons.Add ("Icon.CudaFile.png", new IconSet (RedshiftCore.Resources.GetIcon("Icon.CudaFile.png")));
			icons.Add ("Icon.PDF.png", new IconSet (RedshiftCore.Resources.GetIcon("Icon.PDF.png")));
			icons.Add ("Icon.PythonFile.png", new IconSet (RedshiftCore.Resources.GetIcon("Icon.PythonFile.png")));
			icons.AddDefault ();

			// Setup the tree view
			var col = GtkExtensions.NewColumn ("Name", 320);
			var renderer = new CellRendererPixbuf ();
			col.PackStart (renderer, false);
			// The attribute maps to model column 0, which holds a MyTreeNode rather than a string,
			// so the cell data function below sets the real stock id from the node.
			col.AddAttribute (renderer, "stock-id", 0);

			// set a cell data function to set up the missing data
			col.SetCellDataFunc (renderer, delegate (TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter) {
				// All three cell data functions follow one pattern: fetch the node from column 0
				// and copy one of its fields into the renderer.
				MyTreeNode t = (MyTreeNode)model.GetValue (iter, 0);
				var pixRenderer = cell as CellRendererPixbuf;
				if (pixRenderer != null)
					pixRenderer.StockId = t.stockIcon;
			});
			var text = new CellRendererText ();
			text.Ellipsize = Pango.EllipsizeMode.End;
			text.Height = 28;
			col.PackStart (text, true);
			col.AddAttribute (text, "text", 1);
			// Markup is used rather than Text, so a name containing markup characters is parsed as
			// Pango markup.
			col.SetCellDataFunc (text, delegate (TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter) {
				MyTreeNode t = (MyTreeNode)model.GetValue (iter, 0);
				var txtRenderer = cell as CellRendererText;
				if (txtRenderer != null)
					txtRenderer.Markup = t.text;
			});
				
			var desc = GtkExtensions.NewColumn ("Description", 200);
			text = new CellRendererText ();
			text.Ellipsize = Pango.EllipsizeMode.End;
			desc.PackStart (text, true);
			desc.AddAttribute (text, "text", 2);
			// Reading Description here is what forces a lazily computed description. A sample or
			// recent file is therefore only scanned for its title once its row is drawn.
			desc.SetCellDataFunc (text, delegate (TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter) {
				MyTreeNode t = (MyTreeNode)model.GetValue (iter, 0);
				var txtRenderer = cell as CellRendererText;
				if (txtRenderer != null)
					txtRenderer.Markup = t.Description;
			});
			tvContent.AppendColumn (col);
			tvContent.AppendColumn (desc);

			tvContent.HeadersVisible = true;
			tvContent.FixedHeightMode = true;
			tvContent.EnableSearch = true;
			tvContent.SearchColumn = 0;
			// GTK treats a false return as a match. Negating StartsWith gives a case-sensitive
			// prefix search on the node text, so typing "Den" finds "Denoising" but not
			// "denoising".
			tvContent.SearchEqualFunc = delegate (TreeModel model, int column, string key, TreeIter iter) {
				MyTreeNode m = (MyTreeNode)model.GetValue (iter, 0);
				return !m.text.StartsWith (key);
			};

			items = new TreeStore (typeof(MyTreeNode));
			tvContent.Model = items;

			// Restore user settings
			chkShowWelcomeScreen.Active = (bool)ConfigurationSystem.Redshift [showWelcomScreenKey];
			rbCreateNew.Toggled += new EventHandler (rbCreateNew_Toggled);
			rbOpenExisting.Toggled += new EventHandler (rbOpenExisting_Toggled);
			rbViewDocs.Toggled += new EventHandler (rbViewDocs_Toggled);
			rbViewTutorials.Toggled += new EventHandler (rbViewTutorials_Toggled);
			// A new radio group starts with its first button active, so setting Active here fires
			// no Toggled event. The handler is called by hand to fill the list for the default
			// mode.
			rbCreateNew.Active = true;
			rbCreateNew_Toggled (this, EventArgs.Empty);

			// Event hooks
			tvContent.RowActivated += new RowActivatedHandler (TvContent_RowActivated);
			btClose.Clicked += btClose_Clicked;
			btOpenOther.Clicked += btOpenOther_Clicked;
			btOK.Clicked += btOK_Clicked;

			// check default path settings
			CheckPaths ();
		}

		/// <summary>
		/// Points the template and sample settings at the Templates and Samples folders beside the
		/// application, but only when the configured folder is missing and the fallback exists. If
		/// neither exists the setting stays as it is. An IOException is logged and does not stop
		/// the second check.
		/// </summary>
		private void CheckPaths ()
		{
			var templatesDir = RedshiftCore.System.GetDirectory ((string)RedshiftCore.Settings ["TEMPLATE_FILES_PATH"], false);
			var samplesDir = RedshiftCore.System.GetDirectory ((string)RedshiftCore.Settings ["SAMPLES_PATH"], false);
			var templatesDirStd = System.IO.Path.Combine (RuntimeSystem.GetApplicationDir (), "Templates");
			var samplesDirStd = System.IO.Path.Combine (RuntimeSystem.GetApplicationDir (), "Samples");

			try {
				if (!Directory.Exists (templatesDir) && Directory.Exists (templatesDirStd))
					RedshiftCore.Settings ["TEMPLATE_FILES_PATH"] = templatesDirStd;
			} catch (IOException e) {
				RedshiftCore.System.LogException (e);
			}

			try {
				if (!Directory.Exists (samplesDir) && Directory.Exists (samplesDirStd))
					RedshiftCore.Settings ["SAMPLES_PATH"] = samplesDirStd;
			} catch (IOException e) {
				RedshiftCore.System.LogException (e);
			}
		}

		protected override void OnDestroyed ()
		{
			// Writing and saving happen only on a change, so closing the dialog without touching
			// the checkbox does not rewrite the configuration.
			if ((bool)ConfigurationSystem.Redshift [showWelcomScreenKey] != chkShowWelcomeScreen.Active) {
				ConfigurationSystem.Redshift [showWelcomScreenKey] = chkShowWelcomeScreen.Active;
				ConfigurationSystem.Redshift.Save ();
			}

			base.OnDestroyed ();
		}

		/// <summary>
		/// The three Show methods select a mode from outside the dialog. Setting Active fires that
		/// mode's Toggled handler, which refills the list before focus moves.
		/// </summary>
		internal void ShowTutorials ()
		{
			rbViewTutorials.Active = true;
			rbViewTutorials.GrabFocus ();
		}

		internal void ShowDocumentation ()
		{
			rbViewDocs.Active = true;
			rbViewDocs.GrabFocus ();
		}

		internal void ShowOpenExisting ()
		{
			rbOpenExisting.Active = true;
			rbOpenExisting.GrabFocus ();
		}

		private void TvContent_RowActivated (object o, RowActivatedArgs args)
		{
			// Double-click or Enter on a row acts like pressing OK on the current selection.
			btOK_Clicked (o, args);
		}

		void btOK_Clicked (object sender, EventArgs e)
		{
			// Nothing happens when no row is selected or the node has no path, and the dialog
			// stays open.
			MyTreeNode val = tvContent.GetSelectedValue<MyTreeNode> (0);
			if (val != null && !string.IsNullOrEmpty (val.fullFileName)) {
				// "#new" is the sentinel path of the blank-file row added in rbCreateNew_Toggled.
				// It triggers the File/New action instead of a file operation.
				if (val.fullFileName == "#new") {
					RedshiftCore.Actions.File.New.Activate ();
					Destroy ();
					return;
				}

				// The extension check is case-sensitive. Only ".pdf" takes the viewer branch, and
				// that branch keeps the dialog open so more documents can be viewed.
				string ext = System.IO.Path.GetExtension (val.fullFileName);
				switch (ext) {
				case ".pdf":
					RedshiftCore.System.OpenPdf (val.fullFileName, val.text);
					break;

				default:
					// In template mode the file is used as the source of a new document. In every
					// other mode the path is opened directly.
					if (rbCreateNew.Active)
						RedshiftCore.Workspace.NewFromTemplate (val.fullFileName);
					else RedshiftCore.Workspace.OpenDocument (val.fullFileName);
					Destroy ();
					break;
				}
			}
		}

		void btOpenOther_Clicked (object sender, EventArgs e)
		{
			// The File/Open action returns nothing, so success is inferred from growth in the
			// open-document count. A cancelled file chooser leaves the count unchanged and the
			// dialog open.
			var before = RedshiftCore.Workspace.Documents.Count;
			// Delegate the work to File - Open code.
			RedshiftCore.Actions.File.Open.Activate ();

			// Close only if the file was succesfully open.
			if (RedshiftCore.Workspace.Documents.Count > before) {
				Destroy ();
			}
		}
		
		void btClose_Clicked (object sender, EventArgs e)
		{
			Destroy ();
		}

		void rbViewTutorials_Toggled (object sender, EventArgs e)
		{
			if (rbViewTutorials.Active) {
				items.Clear ();
				lblActions.Text = Catalog.GetString ("Select a tutorial/sample");

				// If the samples folder is missing, the list is left empty after the Clear above.
				string fullSampledirname = RedshiftCore.System
					.GetDirectory ((string)RedshiftCore.Settings ["SAMPLES_PATH"], false);

				if (Directory.Exists (fullSampledirname)) {
					ExpandFolder (fullSampledirname);
				}
			}
		}



		void rbViewDocs_Toggled (object sender, EventArgs e)
		{
			if (rbViewDocs.Active) {
				items.Clear ();
				lblActions.Text = Catalog.GetString ("Select a PDF to view");

				try {
					// Expand from documentation.xml since it's easier.
					string docLib = RedshiftCore.System
						.GetDirectory ((string)RedshiftCore.Settings ["PDF_DOC_PATH"], false);

					items.Clear ();
					var xdoc = new System.Xml.XmlDocument ();
					xdoc.LoadXml (ResourceManager.GetText (typeof(ResourceManager),
						"Quasar.Redshift.Resources.Documentation.xml"));
					var nodes = xdoc.SelectNodes ("/doc/file");

					if (Directory.Exists (docLib)) {
						// File names are lower-cased on both sides, so "Guide.PDF" on disk matches
						// name="guide.pdf" in the XML.
						string[] docFiles = Directory.GetFiles (docLib, "*.pdf")
							.Select (f => System.IO.Path.GetFileName (f).ToLower ())
							.ToArray ();
						foreach (System.Xml.XmlElement node in nodes.OfType<System.Xml.XmlElement> ()) {
							string file = node.GetAttribute ("name");
							string title = node.GetAttribute ("display");
							// Each file element is expected to have a desc child. Any exception
							// raised in this block is reported in an error dialog rather than
							// thrown.
							string desc = node.SelectSingleNode ("desc").InnerText;
							if (docFiles.Contains (file.ToLower ())) {
								string stockIcon = RedshiftCore.System.GetIconNameForFile (file);
								items.AppendValues (new MyTreeNode (stockIcon, title, System.IO.Path.Combine (docLib, file), desc),
									node);
							}
						}
					}
				} catch (Exception ex) {
					RedshiftCore.System.ShowErrorMsg (Catalog.GetString ("View documentation"), ex.Message, null);
				}
			}
		}



		/// <summary>
		/// Adds one tree level per call. Subfolders become directory rows, each labelled with the
		/// trimmed text of its readme.txt if present, and are expanded recursively before this
		/// folder's own files are added. Only files with a known icon are listed.
		/// </summary>
		private void ExpandFolder (string samplesPath, TreeIter? parent = null)
		{
			foreach (string childSubDir in Directory.GetDirectories (samplesPath)) {
				// Find readme descriptor.
				string desc = null;
				var readmeFile = System.IO.Path.Combine (childSubDir, "readme.txt");
				if (System.IO.File.Exists (readmeFile))
					desc = System.IO.File.ReadAllText (readmeFile).TrimEnd ('\n', '\r');

				var node = new MyTreeNode (Gtk.Stock.Directory, System.IO.Path.GetFileName (childSubDir), childSubDir, desc);
				TreeIter elm;
				if (parent.HasValue)
					elm = items.AppendValues (parent.Value, node);
				else elm = items.AppendValues (node);

				// The child folder's iter is passed down so its contents nest under it, and so the
				// recursive call can remove that row if it ends up empty.
				ExpandFolder (childSubDir, elm);
			}

			int count = 0;
			foreach (string sourceFile in Directory.GetFiles (samplesPath)) {
				// Passing an empty default makes unrecognised file types return an empty id, which
				// is how they are skipped.
				var stockID = RedshiftCore.System.GetIconNameForFile (sourceFile, string.Empty);
				if (stockID.Length == 0)
					continue;

				// The description is wrapped in Lazy, so the file is read at most once, on first
				// access to Description.
				var node = new MyTreeNode (stockID, System.IO.Path.GetFileName (sourceFile), sourceFile, new Lazy<string> (GetDescriptionForFile (sourceFile)));
				if (parent != null) {
					items.AppendValues (parent.Value, node);
				} else {
					items.AppendValues (node);
				}
				count++;
			}

			// The count covers only files in this folder, not surviving subfolders. Any non-root
			// folder without a listable file of its own is removed, together with any rows already
			// added under it.
			if (parent != null && count == 0) {
				TreeIter val = parent.Value;
				items.Remove (ref val);
			}
		}

		/// <summary>
		/// Returns a deferred reader that scans at most the first 20 lines of the file for a whole
		/// line of the form {!title name="..."} and yields the captured title. For example, the
		/// line {!title name="Image denoising"} gives "Image denoising". If no such line exists or
		/// reading fails, the result is an empty string.
		/// </summary>
		private static Func<string> GetDescriptionForFile (string file)
		{
			Func<string> f = delegate {
				try {
					var titleRx = new System.Text.RegularExpressions.Regex ("^\\{\\!title name=\"(?<title>.*)\"\\}$");
					using (var reader = new StreamReader (file)) {
						string line;
						var lc = 0;
						// Checking lc after ReadLine means at most 20 lines are tested: lc runs
						// from 0 to 19.
						while ((line = reader.ReadLine ()) != null && lc < 20) {
							var m = titleRx.Match (line);
							if (m.Success)
								return m.Groups ["title"].Value;
							++lc;
						}
					}
				} catch (Exception) {
				}
				return string.Empty;
			};
			return f;
		}

		void rbOpenExisting_Toggled (object sender, EventArgs e)
		{
			if (rbOpenExisting.Active) {
				lblActions.Text = Catalog.GetString ("Select a file to open");
				items.Clear ();
				// The recent-file path serves as both the displayed name and the path to open. Its
				// description is its title line, read lazily.
				foreach (var item in RedshiftCore.RecentFiles.Items) {
					var stockIcon = RedshiftCore.System.GetIconNameForFile (item);
					items.AppendValues (new MyTreeNode (stockIcon, item, item, new Lazy<string> (GetDescriptionForFile (item))));
				}
			}
		}

		void rbCreateNew_Toggled (object sender, EventArgs e)
		{
			if (rbCreateNew.Active) {
				lblActions.Text = Catalog.GetString ("Select a template");

				// Expand from template files directory.
				string temlpatedir = RedshiftCore.System
					.GetDirectory ((string)RedshiftCore.Settings ["TEMPLATE_FILES_PATH"], false);

				items.Clear ();
				// The blank-file entry is always added first, even when the template folder does
				// not exist.
				items.AppendValues (new MyTreeNode ("Icon.QuasarFile.png", "New empty Quasar source file", "#new", "Create a blank Quasar source file"));

				if (Directory.Exists (temlpatedir)) {
					var xdoc = new System.Xml.XmlDocument ();
					xdoc.LoadXml (ResourceManager.GetText (typeof(ResourceManager),
						"Quasar.Redshift.Resources.CodeTemplates.xml"));

					string[] files = Directory.GetFiles (temlpatedir);
					// Every file in the folder is listed, not only those described in
					// CodeTemplates.xml. A file without an XML entry shows its name without
					// extension and an empty description. For example, "blur.q" shows as "blur".
					foreach (string file in files) {
						// Search the xml.
						var node = xdoc.SelectNodes ("/doc/file").OfType<System.Xml.XmlElement> ().FirstOrDefault (n => n.GetAttribute ("name") == System.IO.Path.GetFileName (file));
						string displayName = System.IO.Path.GetFileNameWithoutExtension (file);
						string displayDescription = string.Empty;
						if (node != null) {
							displayName = node.GetAttribute ("display");
							displayDescription = node.SelectSingleNode ("desc").InnerText;
						}

						var iconName = RedshiftCore.System.GetIconNameForFile (file);
						items.AppendValues (new MyTreeNode (iconName, displayName, file, displayDescription));
					}
				}
			}
		}

		/// <summary>
		/// Builds the widget tree: a welcome label, a row of four grouped radio buttons, the action
		/// label and the scrolled tree view stacked in vbox2, and a bottom bar packed at the end
		/// with the startup checkbox and a three-cell button table.
		/// </summary>
		protected virtual void Build ()
		{
			Stetic.Gui.Initialize (this);
			Name = "Quasar.Redshift.WelcomeScreen";
			Title = Catalog.GetString ("Welcome to Quasar Redshift");
			TypeHint = Gdk.WindowTypeHint.Dialog;
			WindowPosition = WindowPosition.CenterOnParent;
			BorderWidth = 10;

			VBox dialogVBox = VBox;
			dialogVBox.Name = "dialog1_VBox";
			dialogVBox.BorderWidth = 2;

			vbox2 = new VBox ();
			vbox2.Name = "vbox2";
			vbox2.Spacing = 6;

			lblWelcomeMessage = new Label ();
			lblWelcomeMessage.Name = "lblWelcomeMessage";
			lblWelcomeMessage.Ypad = 4;
			lblWelcomeMessage.Xalign = 0f;
			lblWelcomeMessage.LabelProp = Catalog.GetString ("What would you like to do?");
			vbox2.Add (lblWelcomeMessage);
			Box.BoxChild welcomeChild = (Box.BoxChild)vbox2 [lblWelcomeMessage];
			welcomeChild.Position = 0;
			welcomeChild.Expand = false;
			welcomeChild.Fill = false;

			hbox1 = new HBox ();
			hbox1.Name = "hbox1";
			hbox1.Spacing = 6;

			rbCreateNew = new RadioButton (Catalog.GetString ("Create new Quasar code"));
			rbCreateNew.CanFocus = true;
			rbCreateNew.Name = "rbCreateNew";
			rbCreateNew.DrawIndicator = true;
			rbCreateNew.UseUnderline = true;
			// An empty list starts a new radio group. The other three buttons join it by sharing
			// this button's Group.
			rbCreateNew.Group = new GLib.SList (IntPtr.Zero);
			hbox1.Add (rbCreateNew);
			Box.BoxChild createNewChild = (Box.BoxChild)hbox1 [rbCreateNew];
			createNewChild.Position = 0;

			rbOpenExisting = new RadioButton (Catalog.GetString ("Open existing..."));
			rbOpenExisting.CanFocus = true;
			rbOpenExisting.Name = "rbOpenExisting";
			rbOpenExisting.DrawIndicator = true;
			rbOpenExisting.UseUnderline = true;
			rbOpenExisting.Group = rbCreateNew.Group;
			hbox1.Add (rbOpenExisting);
			Box.BoxChild openExistingChild = (Box.BoxChild)hbox1 [rbOpenExisting];
			openExistingChild.Position = 1;

			rbViewTutorials = new RadioButton (Catalog.GetString ("View tutorials"));
			rbViewTutorials.CanFocus = true;
			rbViewTutorials.Name = "rbViewTutorials";
			rbViewTutorials.DrawIndicator = true;
			rbViewTutorials.UseUnderline = true;
			rbViewTutorials.Group = rbCreateNew.Group;
			hbox1.Add (rbViewTutorials);
			Box.BoxChild viewTutorialsChild = (Box.BoxChild)hbox1 [rbViewTutorials];
			viewTutorialsChild.Position = 2;

			rbViewDocs = new RadioButton (Catalog.GetString ("Read documentation"));
			rbViewDocs.CanFocus = true;
			rbViewDocs.Name = "rbViewDocs";
			rbViewDocs.DrawIndicator = true;
			rbViewDocs.UseUnderline = true;
			rbViewDocs.Group = rbCreateNew.Group;
			hbox1.Add (rbViewDocs);
			Box.BoxChild viewDocsChild = (Box.BoxChild)hbox1 [rbViewDocs];
			viewDocsChild.Position = 3;

			vbox2.Add (hbox1);
			Box.BoxChild hbox1Child = (Box.BoxChild)vbox2 [hbox1];
			hbox1Child.Position = 1;
			hbox1Child.Expand = false;
			hbox1Child.Fill = false;

			lblActions = new Label ();
			lblActions.Name = "lblActions";
			lblActions.Ypad = 4;
			lblActions.Xalign = 0f;
			lblActions.LabelProp = Catalog.GetString ("Select a template:");
			vbox2.Add (lblActions);
			Box.BoxChild actionsChild = (Box.BoxChild)vbox2 [lblActions];
			actionsChild.Position = 2;
			actionsChild.Expand = false;
			actionsChild.Fill = false;

			scrolledwindow = new ScrolledWindow ();
			scrolledwindow.CanFocus = true;
			scrolledwindow.Name = "scrolledwindow";
			scrolledwindow.ShadowType = ShadowType.In;

			tvContent = new TreeView ();
			tvContent.CanFocus = true;
			tvContent.Name = "tvContent";
			tvContent.HeadersVisible = false;
			scrolledwindow.Add (tvContent);
			vbox2.Add (scrolledwindow);
			Box.BoxChild scrolledChild = (Box.BoxChild)vbox2 [scrolledwindow];
			scrolledChild.Position = 3;

			dialogVBox.Add (vbox2);
			Box.BoxChild vbox2Child = (Box.BoxChild)dialogVBox [vbox2];
			vbox2Child.Position = 0;

			hbox2 = new HBox ();
			hbox2.Name = "hbox2";
			hbox2.Spacing = 6;
			hbox2.BorderWidth = 8;

			chkShowWelcomeScreen = new CheckButton ();
			chkShowWelcomeScreen.CanFocus = true;
			chkShowWelcomeScreen.Name = "chkShowWelcomeScreen";
			chkShowWelcomeScreen.Label = Catalog.GetString ("Show welcome screen at startup");
			chkShowWelcomeScreen.DrawIndicator = true;
			chkShowWelcomeScreen.UseUnderline = true;
			hbox2.Add (chkShowWelcomeScreen);
			Box.BoxChild showWelcomeChild = (Box.BoxChild)hbox2 [chkShowWelcomeScreen];
			showWelcomeChild.Position = 0;

			// One row of three equal cells. Close takes the default cell 0-1, Open other takes 1-2
			// and OK takes 2-3.
			table1 = new Table (1, 3, true);
			table1.Name = "table1";
			table1.RowSpacing = 6;
			table1.ColumnSpacing = 6;

			btClose = new Button ();
			btClose.CanDefault = true;
			btClose.CanFocus = true;
			btClose.Name = "btClose";
			btClose.UseStock = true;
			btClose.UseUnderline = true;
			btClose.Label = "gtk-close";
			table1.Add (btClose);
			Table.TableChild closeChild = (Table.TableChild)table1 [btClose];
			closeChild.XOptions = AttachOptions.Fill;
			closeChild.YOptions = AttachOptions.Fill;

			btOK = new Button ();
			btOK.CanDefault = true;
			btOK.CanFocus = true;
			btOK.Name = "btOK";
			btOK.UseStock = true;
			btOK.UseUnderline = true;
			btOK.Label = "gtk-ok";
			table1.Add (btOK);
			Table.TableChild okChild = (Table.TableChild)table1 [btOK];
			okChild.LeftAttach = 2;
			okChild.RightAttach = 3;
			okChild.XOptions = AttachOptions.Fill;
			okChild.YOptions = AttachOptions.Fill;

			btOpenOther = new Button ();
			btOpenOther.CanFocus = true;
			btOpenOther.Name = "btOpenOther";
			btOpenOther.UseUnderline = true;
			btOpenOther.Label = Catalog.GetString ("Open other...");
			Image openImage = new Image ();
			openImage.Pixbuf = Stetic.IconLoader.LoadIcon (this, "gtk-open", IconSize.Menu);
			btOpenOther.Image = openImage;
			table1.Add (btOpenOther);
			Table.TableChild openOtherChild = (Table.TableChild)table1 [btOpenOther];
			openOtherChild.LeftAttach = 1;
			openOtherChild.RightAttach = 2;
			openOtherChild.XOptions = AttachOptions.Fill;
			openOtherChild.YOptions = AttachOptions.Fill;

			hbox2.Add (table1);
			Box.BoxChild tableChild = (Box.BoxChild)hbox2 [table1];
			tableChild.Position = 1;
			tableChild.Expand = false;
			tableChild.Fill = false;

			dialogVBox.Add (hbox2);
			Box.BoxChild hbox2Child = (Box.BoxChild)dialogVBox [hbox2];
			hbox2Child.PackType = PackType.End;
			hbox2Child.Position = 1;
			hbox2Child.Expand = false;
			hbox2Child.Fill = false;

			HButtonBox actionArea = ActionArea;
			actionArea.Name = "ActionArea";

			button91 = new Button ();
			button91.CanFocus = true;
			button91.Name = "button91";
			button91.UseUnderline = true;
			button91.Label = Catalog.GetString ("GtkButton");
			// The dialog's built-in action area is hidden below, after ShowAll, so the visible
			// buttons are the ones in table1.
			AddActionWidget (button91, 0);
			ButtonBox.ButtonBoxChild buttonChild = (ButtonBox.ButtonBoxChild)actionArea [button91];
			buttonChild.Expand = false;
			buttonChild.Fill = false;

			if (Child != null) {
				Child.ShowAll ();
			}
			DefaultWidth = 800;
			DefaultHeight = 441;
			actionArea.Hide ();
			Show ();
		}

		/// <summary>
		/// Row data for the single store column. Column 0 is the icon stock id, column 1 is the
		/// markup shown as the name, and column 2 is the description.
		/// </summary>
		[TreeNode (ListOnly = true)]
		private class MyTreeNode : TreeNode
		{
			[TreeNodeValue (Column = 0)]
			public string stockIcon;

			[TreeNodeValue (Column = 1)]
			public string text;

			/// <summary>
			/// Only one of these two fields is set by each constructor. Description reads the plain
			/// field first and falls back to the lazy value.
			/// </summary>
			private string description;
			private Lazy<string> lazyDescription;

			public string fullFileName;

			public MyTreeNode (string stockIcon, string text, string fullFileName, string description = null)
			{
				this.stockIcon = stockIcon;
				this.text = text;
				this.fullFileName = fullFileName;
				// A null description becomes an empty string, so Description never falls through
				// to the unset lazy field for nodes built with this constructor.
				this.description = description ?? string.Empty;
			}

			public MyTreeNode (string stockIcon, string text, string fullFileName, Lazy<string> lazyDescription)
			{
				this.stockIcon = stockIcon;
				this.text = text;
				this.fullFileName = fullFileName;
				this.lazyDescription = lazyDescription;
			}

			[TreeNodeValue (Column = 2)]
			public string Description {
				get {
					// Nodes built with the Lazy constructor leave description null, so this getter
					// computes and caches the lazy value on first read.
					return description ?? lazyDescription.Value;
				}
			}
		}
	}
}
