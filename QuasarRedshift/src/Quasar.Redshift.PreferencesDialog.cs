/*
 * Creates the preferences dialog's widget tree in code. A notebook with five pages goes into the
 * dialog's VBox: General, Code editor, message filtering, Python and Remote connections. Cancel,
 * Apply and OK buttons go into the action area, each mapped to its response type. Every widget the
 * logic side reads is kept in a field. Build sets only layout, captions, tooltips, ranges and
 * starting values, and connects no handler beyond AddActionWidget, so the constructor must call it
 * before loading settings. Table children are placed by their Left/Right/Top/BottomAttach cell
 * edges, and box children by Position, Expand and Fill.
 */
namespace Quasar.Redshift
{
	public partial class PreferencesDialog
	{
		/// <summary>
		/// Widget fields. Labels, separators, tables and boxes that the logic side never touches
		/// are kept only so Build can configure and pack them.
		/// </summary>
		private Gtk.Notebook notebook1;
		private Gtk.ScrolledWindow scrolledwindow1;
		private Gtk.VBox vbox2;
		private Gtk.Expander expander1;
		private Gtk.Table table1;
		private Gtk.ComboBox cbDefaultComputationEngine;
		private Gtk.ComboBox cbDefaultPrecision;
		private Gtk.ComboBox cbThemeNames;
		private Gtk.Label label15;
		private Gtk.Label label16;
		private Gtk.Label label2;
		private Gtk.Label GtkLabel4;
		private Gtk.HSeparator hseparator2;
		private Gtk.Expander expander5;
		private Gtk.Table table8;
		private Gtk.FileChooserButton fcHomeDirectory;
		private Gtk.Label label25;
		private Gtk.Label GtkLabel25;
		private Gtk.HSeparator hseparator1;
		private Gtk.Expander expander4;
		private Gtk.Table table5;
		private Gtk.CheckButton chkAutoUpdate;
		private Gtk.Label GtkLabel23;
		private Gtk.Label label13;
		private Gtk.VBox vbox4;
		private Gtk.Expander expander2;
		private Gtk.VBox vbox3;
		private Gtk.Table table2;
		private Gtk.ComboBox cbColorschemes;
		private Gtk.HBox hbox1;
		private Gtk.Label lblEditorFont;
		private Gtk.SpinButton spinLineHeight;
		private Gtk.Label label10;
		private Gtk.Button btChangeEditorFont;
		private Gtk.Label label3;
		private Gtk.Label label4;
		private Gtk.Label label5;
		private Gtk.Table table3;
		private Gtk.CheckButton chkAutoParse;
		private Gtk.CheckButton chkEnableAutoCompletion;
		private Gtk.CheckButton chkEnableFolding;
		private Gtk.CheckButton chkHighlightCaretLine;
		private Gtk.CheckButton chkHighlightMatchingBrackets;
		private Gtk.CheckButton chkHighlightSyntaxErrors;
		private Gtk.CheckButton chkHighlightVarReferences;
		private Gtk.CheckButton chkShowEOLMarkers;
		private Gtk.CheckButton chkShowFunctionSeparators;
		private Gtk.CheckButton chkShowHorizontalLines;
		private Gtk.CheckButton chkShowLineNumbers;
		private Gtk.CheckButton chkShowMaxColumn;
		private Gtk.CheckButton chkShowWhiteSpace;
		private Gtk.HBox hbox2;
		private Gtk.Label label9;
		private Gtk.SpinButton spinMaxColumn;
		private Gtk.Label label8;
		private Gtk.HBox hbox3;
		private Gtk.Label label11;
		private Gtk.SpinButton spinParsingDelay;
		private Gtk.Label label12;
		private Gtk.Label label1;
		private Gtk.Label label6;
		private Gtk.Label label7;
		private Gtk.Label GtkLabel20;
		private Gtk.HSeparator hseparator4;
		private Gtk.Expander expander3;
		private Gtk.Table table4;
		private Gtk.CheckButton chkAutoSaveWhenCompiling;
		private Gtk.Label GtkLabel21;
		private Gtk.Label label14;
		private Gtk.VBox vbox5;
		private Gtk.Label label19;
		private Gtk.HBox hbox4;
		private Gtk.Label label18;
		private Gtk.ComboBox cmbPreset;
		private Gtk.ScrolledWindow swMessageFilters;
		private Gtk.TreeView tvMessageFilters;
		private Gtk.Label label17;
		private Gtk.VBox vbox6;
		private Gtk.Table table6;
		private Gtk.ComboBox cmbPythonEnvironment;
		private Gtk.Label label21;
		private Gtk.Label label20;
		private Gtk.VBox vbox7;
		private Gtk.Table table7;
		private Gtk.CheckButton chkAllowLocalConnections;
		private Gtk.CheckButton chkDebugAllowLocalConnections;
		private Gtk.Label label22;
		private Gtk.Label label24;
		private Gtk.Entry txtServerDebuggingPort;
		private Gtk.Entry txtServerPort;
		private Gtk.Label label23;
		private Gtk.Button buttonCancel;
		private Gtk.Button buttonApply;
		private Gtk.Button buttonOk;

		/// <summary>
		/// Virtual, so an override replaces this layout. The constructor calls it through
		/// this.Build(), and the logic side then expects every widget field it reads to be set.
		/// </summary>
		protected virtual void Build ()
		{
			// Stetic runtime setup for this window, done before any child is created.
			Stetic.Gui.Initialize (this);
			// Widget Quasar.Redshift.PreferencesDialog
			this.Name = "Quasar.Redshift.PreferencesDialog";
			this.Title = Mono.Unix.Catalog.GetString ("User preferences");
			this.Icon = Stetic.IconLoader.LoadIcon (this, "gtk-preferences", Gtk.IconSize.Menu);
			this.TypeHint = Gdk.WindowTypeHint.Dialog;
			this.WindowPosition = Gtk.WindowPosition.CenterAlways;
			// Modal and re-centred on every show. SkipTaskbarHint keeps the dialog out of the
			// taskbar, and the Dialog type hint lets the window manager treat it as one.
			this.Modal = true;
			this.Gravity = Gdk.Gravity.Center;
			this.SkipTaskbarHint = true;
			// Internal child Quasar.Redshift.PreferencesDialog.VBox
			Gtk.VBox w1 = this.VBox;
			w1.Name = "dialog1_VBox";
			w1.BorderWidth = 2;
			// Container child dialog1_VBox.Gtk.Box+BoxChild
			this.notebook1 = new Gtk.Notebook ();
			this.notebook1.CanFocus = true;
			this.notebook1.Name = "notebook1";
			this.notebook1.CurrentPage = 0;
			// Container child notebook1.Gtk.Notebook+NotebookChild
			this.scrolledwindow1 = new Gtk.ScrolledWindow ();
			this.scrolledwindow1.CanFocus = true;
			this.scrolledwindow1.Name = "scrolledwindow1";
			this.scrolledwindow1.HscrollbarPolicy = Gtk.PolicyType.Never;
			// Container child scrolledwindow1.Gtk.Container+ContainerChild
			Gtk.Viewport w2 = new Gtk.Viewport ();
			w2.ShadowType = Gtk.ShadowType.None;
			// Container child GtkViewport.Gtk.Container+ContainerChild
			this.vbox2 = new Gtk.VBox ();
			this.vbox2.Name = "vbox2";
			this.vbox2.Spacing = 6;
			// Container child vbox2.Gtk.Box+BoxChild
			this.expander1 = new Gtk.Expander (null);
			this.expander1.CanFocus = true;
			this.expander1.Name = "expander1";
			this.expander1.Expanded = true;
			this.expander1.Spacing = 4;
			this.expander1.BorderWidth = 4;
			// Container child expander1.Gtk.Container+ContainerChild
			this.table1 = new Gtk.Table (3, 2, false);
			this.table1.Name = "table1";
			this.table1.RowSpacing = 6;
			this.table1.ColumnSpacing = 6;
			// Container child table1.Gtk.Table+TableChild
			this.cbDefaultComputationEngine = Gtk.ComboBox.NewText ();
			this.cbDefaultComputationEngine.WidthRequest = 240;
			this.cbDefaultComputationEngine.Name = "cbDefaultComputationEngine";
			this.table1.Add (this.cbDefaultComputationEngine);
			Gtk.Table.TableChild w3 = (Gtk.Table.TableChild)this.table1 [this.cbDefaultComputationEngine];
			w3.TopAttach = 1;
			w3.BottomAttach = 2;
			w3.LeftAttach = 1;
			w3.RightAttach = 2;
			// XOptions and YOptions of Fill only, without Expand, make the cell fill its row and
			// column without claiming extra space when the table grows.
			w3.XOptions = Gtk.AttachOptions.Fill;
			w3.YOptions = Gtk.AttachOptions.Fill;
			// Container child table1.Gtk.Table+TableChild
			this.cbDefaultPrecision = Gtk.ComboBox.NewText ();
			this.cbDefaultPrecision.WidthRequest = 240;
			this.cbDefaultPrecision.Name = "cbDefaultPrecision";
			this.table1.Add (this.cbDefaultPrecision);
			Gtk.Table.TableChild w4 = (Gtk.Table.TableChild)this.table1 [this.cbDefaultPrecision];
			w4.TopAttach = 2;
			w4.BottomAttach = 3;
			w4.LeftAttach = 1;
			w4.RightAttach = 2;
			w4.XOptions = Gtk.AttachOptions.Fill;
			w4.YOptions = Gtk.AttachOptions.Fill;
			// Container child table1.Gtk.Table+TableChild
			this.cbThemeNames = Gtk.ComboBox.NewText ();
			this.cbThemeNames.WidthRequest = 240;
			this.cbThemeNames.Name = "cbThemeNames";
			this.table1.Add (this.cbThemeNames);
			// No TopAttach or BottomAttach is set, so the theme combo keeps the defaults 0 and 1
			// and sits in the first row.
			Gtk.Table.TableChild w5 = (Gtk.Table.TableChild)this.table1 [this.cbThemeNames];
			w5.LeftAttach = 1;
			w5.RightAttach = 2;
			w5.XOptions = Gtk.AttachOptions.Fill;
			w5.YOptions = Gtk.AttachOptions.Fill;
			// Container child table1.Gtk.Table+TableChild
			this.label15 = new Gtk.Label ();
			this.label15.Name = "label15";
			// Xalign 1 pushes the caption against the combo on its right. Wrap with Right
			// justification keeps a caption that breaks onto two lines aligned the same way.
			this.label15.Xalign = 1F;
			this.label15.LabelProp = Mono.Unix.Catalog.GetString ("Default device:");
			this.label15.Wrap = true;
			this.label15.Justify = Gtk.Justification.Right;
			this.table1.Add (this.label15);
			Gtk.Table.TableChild w6 = (Gtk.Table.TableChild)this.table1 [this.label15];
			w6.TopAttach = 1;
			w6.BottomAttach = 2;
			w6.XOptions = Gtk.AttachOptions.Fill;
			w6.YOptions = Gtk.AttachOptions.Fill;
			// Container child table1.Gtk.Table+TableChild
			this.label16 = new Gtk.Label ();
			this.label16.Name = "label16";
			this.label16.Xalign = 1F;
			this.label16.LabelProp = Mono.Unix.Catalog.GetString ("Default precision:");
			this.label16.Wrap = true;
			this.label16.Justify = Gtk.Justification.Right;
			this.table1.Add (this.label16);
			Gtk.Table.TableChild w7 = (Gtk.Table.TableChild)this.table1 [this.label16];
			w7.TopAttach = 2;
			w7.BottomAttach = 3;
			w7.XOptions = Gtk.AttachOptions.Fill;
			w7.YOptions = Gtk.AttachOptions.Fill;
			// Container child table1.Gtk.Table+TableChild
			this.label2 = new Gtk.Label ();
			this.label2.Name = "label2";
			this.label2.Xalign = 1F;
			// Also placed by default at column 0, row 0, beside the theme combo.
			this.label2.LabelProp = Mono.Unix.Catalog.GetString ("Theme:");
			this.table1.Add (this.label2);
			Gtk.Table.TableChild w8 = (Gtk.Table.TableChild)this.table1 [this.label2];
			w8.XOptions = Gtk.AttachOptions.Fill;
			w8.YOptions = Gtk.AttachOptions.Fill;
			this.expander1.Add (this.table1);
			this.GtkLabel4 = new Gtk.Label ();
			this.GtkLabel4.Name = "GtkLabel4";
			// The caption contains markup, so UseMarkup must stay on or the <b> tags appear as
			// literal text.
			this.GtkLabel4.LabelProp = Mono.Unix.Catalog.GetString ("<b>Environment</b>");
			this.GtkLabel4.UseMarkup = true;
			this.GtkLabel4.UseUnderline = true;
			this.expander1.LabelWidget = this.GtkLabel4;
			this.vbox2.Add (this.expander1);
			// Position sets each child's order in the VBox; Expand and Fill off keep every section
			// at its natural height instead of sharing spare space. The order is: Environment 0,
			// separator 1, Directories 2, separator 3, Software updates 4.
			Gtk.Box.BoxChild w9 = (Gtk.Box.BoxChild)this.vbox2 [this.expander1];
			w9.Position = 0;
			w9.Expand = false;
			w9.Fill = false;
			// Container child vbox2.Gtk.Box+BoxChild
			this.hseparator2 = new Gtk.HSeparator ();
			this.hseparator2.Name = "hseparator2";
			this.vbox2.Add (this.hseparator2);
			Gtk.Box.BoxChild w10 = (Gtk.Box.BoxChild)this.vbox2 [this.hseparator2];
			w10.Position = 1;
			w10.Expand = false;
			w10.Fill = false;
			// Container child vbox2.Gtk.Box+BoxChild
			this.expander5 = new Gtk.Expander (null);
			this.expander5.CanFocus = true;
			this.expander5.Name = "expander5";
			this.expander5.Expanded = true;
			this.expander5.Spacing = 4;
			this.expander5.BorderWidth = 4;
			// Container child expander5.Gtk.Container+ContainerChild
			this.table8 = new Gtk.Table (1, 2, false);
			this.table8.Name = "table8";
			this.table8.RowSpacing = 6;
			this.table8.ColumnSpacing = 6;
			// Container child table8.Gtk.Table+TableChild
			this.fcHomeDirectory = new Gtk.FileChooserButton (Mono.Unix.Catalog.GetString ("Select home directory"), Gtk.FileChooserAction.SelectFolder);
			this.fcHomeDirectory.Name = "fcHomeDirectory";
			this.table8.Add (this.fcHomeDirectory);
			Gtk.Table.TableChild w11 = (Gtk.Table.TableChild)this.table8 [this.fcHomeDirectory];
			// Column 1 of the single row; XOptions is not set here, so it keeps the table default
			// of Expand and Fill and takes the width the caption leaves.
			w11.LeftAttach = 1;
			w11.RightAttach = 2;
			w11.YOptions = Gtk.AttachOptions.Fill;
			// Container child table8.Gtk.Table+TableChild
			this.label25 = new Gtk.Label ();
			this.label25.Name = "label25";
			this.label25.Xalign = 1F;
			this.label25.LabelProp = Mono.Unix.Catalog.GetString ("Home directory:");
			this.table8.Add (this.label25);
			Gtk.Table.TableChild w12 = (Gtk.Table.TableChild)this.table8 [this.label25];
			// XPadding 4 adds 4 pixels on both sides of the caption inside its cell.
			w12.XPadding = 4;
			w12.XOptions = Gtk.AttachOptions.Fill;
			w12.YOptions = Gtk.AttachOptions.Fill;
			this.expander5.Add (this.table8);
			this.GtkLabel25 = new Gtk.Label ();
			this.GtkLabel25.Name = "GtkLabel25";
			this.GtkLabel25.LabelProp = Mono.Unix.Catalog.GetString ("<b>Directories</b>");
			this.GtkLabel25.UseMarkup = true;
			this.GtkLabel25.UseUnderline = true;
			this.expander5.LabelWidget = this.GtkLabel25;
			this.vbox2.Add (this.expander5);
			Gtk.Box.BoxChild w13 = (Gtk.Box.BoxChild)this.vbox2 [this.expander5];
			w13.Position = 2;
			w13.Expand = false;
			w13.Fill = false;
			// Container child vbox2.Gtk.Box+BoxChild
			this.hseparator1 = new Gtk.HSeparator ();
			this.hseparator1.Name = "hseparator1";
			this.vbox2.Add (this.hseparator1);
			Gtk.Box.BoxChild w14 = (Gtk.Box.BoxChild)this.vbox2 [this.hseparator1];
			w14.Position = 3;
			w14.Expand = false;
			w14.Fill = false;
			// Container child vbox2.Gtk.Box+BoxChild
			this.expander4 = new Gtk.Expander (null);
			this.expander4.CanFocus = true;
			this.expander4.Name = "expander4";
			this.expander4.Expanded = true;
			this.expander4.Spacing = 4;
			this.expander4.BorderWidth = 4;
			// Container child expander4.Gtk.Container+ContainerChild
			this.table5 = new Gtk.Table (1, 2, false);
			this.table5.Name = "table5";
			this.table5.RowSpacing = 6;
			this.table5.ColumnSpacing = 6;
			// Container child table5.Gtk.Table+TableChild
			this.chkAutoUpdate = new Gtk.CheckButton ();
			this.chkAutoUpdate.TooltipMarkup = "Saves documents automatically when compiling/starting programs";
			this.chkAutoUpdate.CanFocus = true;
			this.chkAutoUpdate.Name = "chkAutoUpdate";
			this.chkAutoUpdate.Label = Mono.Unix.Catalog.GetString ("Automatically check for updates");
			this.chkAutoUpdate.DrawIndicator = true;
			this.chkAutoUpdate.UseUnderline = true;
			this.table5.Add (this.chkAutoUpdate);
			Gtk.Table.TableChild w15 = (Gtk.Table.TableChild)this.table5 [this.chkAutoUpdate];
			w15.YOptions = Gtk.AttachOptions.Fill;
			this.expander4.Add (this.table5);
			this.GtkLabel23 = new Gtk.Label ();
			this.GtkLabel23.Name = "GtkLabel23";
			this.GtkLabel23.LabelProp = Mono.Unix.Catalog.GetString ("<b>Software updates</b>");
			this.GtkLabel23.UseMarkup = true;
			this.GtkLabel23.UseUnderline = true;
			this.expander4.LabelWidget = this.GtkLabel23;
			this.vbox2.Add (this.expander4);
			Gtk.Box.BoxChild w16 = (Gtk.Box.BoxChild)this.vbox2 [this.expander4];
			w16.Position = 4;
			w16.Expand = false;
			w16.Fill = false;
			// Nesting for the scrolling page: VBox inside Viewport inside ScrolledWindow, which
			// becomes notebook page 0.
			w2.Add (this.vbox2);
			this.scrolledwindow1.Add (w2);
			this.notebook1.Add (this.scrolledwindow1);
			// Notebook tab
			this.label13 = new Gtk.Label ();
			this.label13.Name = "label13";
			this.label13.LabelProp = Mono.Unix.Catalog.GetString ("General");
			// The label is attached as the tab of page 0 and shown at once, so it is visible as
			// soon as the notebook is.
			this.notebook1.SetTabLabel (this.scrolledwindow1, this.label13);
			this.label13.ShowAll ();
			// Container child notebook1.Gtk.Notebook+NotebookChild
			this.vbox4 = new Gtk.VBox ();
			this.vbox4.Name = "vbox4";
			this.vbox4.Spacing = 6;
			// Container child vbox4.Gtk.Box+BoxChild
			this.expander2 = new Gtk.Expander (null);
			this.expander2.CanFocus = true;
			this.expander2.Name = "expander2";
			this.expander2.Expanded = true;
			this.expander2.Spacing = 4;
			this.expander2.BorderWidth = 4;
			// Container child expander2.Gtk.Container+ContainerChild
			this.vbox3 = new Gtk.VBox ();
			this.vbox3.Name = "vbox3";
			this.vbox3.Spacing = 12;
			// Container child vbox3.Gtk.Box+BoxChild
			this.table2 = new Gtk.Table (2, 3, false);
			this.table2.Name = "table2";
			this.table2.RowSpacing = 6;
			this.table2.ColumnSpacing = 6;
			// Container child table2.Gtk.Table+TableChild
			this.cbColorschemes = Gtk.ComboBox.NewText ();
			this.cbColorschemes.WidthRequest = 240;
			this.cbColorschemes.Name = "cbColorschemes";
			this.table2.Add (this.cbColorschemes);
			Gtk.Table.TableChild w17 = (Gtk.Table.TableChild)this.table2 [this.cbColorschemes];
			w17.LeftAttach = 1;
			w17.RightAttach = 2;
			w17.XOptions = Gtk.AttachOptions.Fill;
			w17.YOptions = Gtk.AttachOptions.Fill;
			// Container child table2.Gtk.Table+TableChild
			this.hbox1 = new Gtk.HBox ();
			this.hbox1.Name = "hbox1";
			this.hbox1.Spacing = 10;
			// Container child hbox1.Gtk.Box+BoxChild
			this.lblEditorFont = new Gtk.Label ();
			this.lblEditorFont.Name = "lblEditorFont";
			this.lblEditorFont.Xalign = 0F;
			// Placeholder text, replaced by EDITOR_DEFAULTFONT in the constructor and read back by
			// Apply.
			this.lblEditorFont.LabelProp = Mono.Unix.Catalog.GetString ("MONO 10");
			this.hbox1.Add (this.lblEditorFont);
			Gtk.Box.BoxChild w18 = (Gtk.Box.BoxChild)this.hbox1 [this.lblEditorFont];
			w18.Position = 0;
			w18.Expand = false;
			w18.Fill = false;
			// Container child hbox1.Gtk.Box+BoxChild
			this.spinLineHeight = new Gtk.SpinButton (0.5, 2, 0.1);
			this.spinLineHeight.CanFocus = true;
			this.spinLineHeight.Name = "spinLineHeight";
			this.spinLineHeight.Adjustment.PageIncrement = 0.2;
			this.spinLineHeight.ClimbRate = 1;
			this.spinLineHeight.Digits = 2;
			this.spinLineHeight.Numeric = true;
			this.spinLineHeight.SnapToTicks = true;
			this.spinLineHeight.Value = 1;
			this.hbox1.Add (this.spinLineHeight);
			Gtk.Box.BoxChild w19 = (Gtk.Box.BoxChild)this.hbox1 [this.spinLineHeight];
			w19.PackType = Gtk.PackType.End;
			w19.Position = 1;
			w19.Expand = false;
			w19.Fill = false;
			// Container child hbox1.Gtk.Box+BoxChild
			this.label10 = new Gtk.Label ();
			this.label10.Name = "label10";
			this.label10.Xalign = 1F;
			this.label10.LabelProp = Mono.Unix.Catalog.GetString ("Line height:");
			this.hbox1.Add (this.label10);
			Gtk.Box.BoxChild w20 = (Gtk.Box.BoxChild)this.hbox1 [this.label10];
			w20.PackType = Gtk.PackType.End;
			w20.Position = 2;
			w20.Expand = false;
			w20.Fill = false;
			// Container child hbox1.Gtk.Box+BoxChild
			this.btChangeEditorFont = new Gtk.Button ();
			this.btChangeEditorFont.CanFocus = true;
			this.btChangeEditorFont.Name = "btChangeEditorFont";
			this.btChangeEditorFont.UseUnderline = true;
			this.btChangeEditorFont.Label = Mono.Unix.Catalog.GetString ("Change");
			this.hbox1.Add (this.btChangeEditorFont);
			Gtk.Box.BoxChild w21 = (Gtk.Box.BoxChild)this.hbox1 [this.btChangeEditorFont];
			w21.PackType = Gtk.PackType.End;
			w21.Position = 3;
			w21.Expand = false;
			w21.Fill = false;
			this.table2.Add (this.hbox1);
			Gtk.Table.TableChild w22 = (Gtk.Table.TableChild)this.table2 [this.hbox1];
			w22.TopAttach = 1;
			w22.BottomAttach = 2;
			w22.LeftAttach = 1;
			w22.RightAttach = 2;
			w22.YOptions = Gtk.AttachOptions.Fill;
			// Container child table2.Gtk.Table+TableChild
			this.label3 = new Gtk.Label ();
			this.label3.Name = "label3";
			this.label3.Xalign = 1F;
			this.label3.LabelProp = Mono.Unix.Catalog.GetString ("Color scheme:");
			this.table2.Add (this.label3);
			Gtk.Table.TableChild w23 = (Gtk.Table.TableChild)this.table2 [this.label3];
			w23.XOptions = Gtk.AttachOptions.Fill;
			w23.YOptions = Gtk.AttachOptions.Fill;
			// Container child table2.Gtk.Table+TableChild
			this.label4 = new Gtk.Label ();
			// A width request of 80 pixels keeps column 0 of this table at least that wide.
			this.label4.WidthRequest = 80;
			this.label4.Name = "label4";
			this.label4.Xalign = 1F;
			this.label4.LabelProp = Mono.Unix.Catalog.GetString ("Font:");
			this.table2.Add (this.label4);
			Gtk.Table.TableChild w24 = (Gtk.Table.TableChild)this.table2 [this.label4];
			w24.TopAttach = 1;
			w24.BottomAttach = 2;
			w24.XOptions = Gtk.AttachOptions.Fill;
			w24.YOptions = Gtk.AttachOptions.Fill;
			// Container child table2.Gtk.Table+TableChild
			this.label5 = new Gtk.Label ();
			this.label5.WidthRequest = 120;
			this.label5.Name = "label5";
			this.label5.Xalign = 1F;
			this.table2.Add (this.label5);
			Gtk.Table.TableChild w25 = (Gtk.Table.TableChild)this.table2 [this.label5];
			w25.LeftAttach = 2;
			w25.RightAttach = 3;
			w25.XOptions = Gtk.AttachOptions.Fill;
			w25.YOptions = Gtk.AttachOptions.Fill;
			this.vbox3.Add (this.table2);
			Gtk.Box.BoxChild w26 = (Gtk.Box.BoxChild)this.vbox3 [this.table2];
			w26.Position = 0;
			w26.Expand = false;
			w26.Fill = false;
			// Container child vbox3.Gtk.Box+BoxChild
			this.table3 = new Gtk.Table (8, 3, false);
			this.table3.Name = "table3";
			this.table3.RowSpacing = 6;
			this.table3.ColumnSpacing = 6;
			// Container child table3.Gtk.Table+TableChild
			this.chkAutoParse = new Gtk.CheckButton ();
			this.chkAutoParse.TooltipMarkup = "Automatically parses the source code when you type; the updates are reflected in the autocompletion lists, errors are highlighted.";
			this.chkAutoParse.CanFocus = true;
			this.chkAutoParse.Name = "chkAutoParse";
			this.chkAutoParse.Label = Mono.Unix.Catalog.GetString ("Automatic parsing");
			this.chkAutoParse.DrawIndicator = true;
			this.chkAutoParse.UseUnderline = true;
			this.table3.Add (this.chkAutoParse);
			Gtk.Table.TableChild w27 = (Gtk.Table.TableChild)this.table3 [this.chkAutoParse];
			w27.TopAttach = 3;
			w27.BottomAttach = 4;
			w27.LeftAttach = 2;
			w27.RightAttach = 3;
			w27.XOptions = Gtk.AttachOptions.Fill;
			w27.YOptions = Gtk.AttachOptions.Fill;
			// Container child table3.Gtk.Table+TableChild
			this.chkEnableAutoCompletion = new Gtk.CheckButton ();
			this.chkEnableAutoCompletion.CanFocus = true;
			this.chkEnableAutoCompletion.Name = "chkEnableAutoCompletion";
			this.chkEnableAutoCompletion.Label = Mono.Unix.Catalog.GetString ("Enable auto completion");
			this.chkEnableAutoCompletion.DrawIndicator = true;
			this.chkEnableAutoCompletion.UseUnderline = true;
			this.table3.Add (this.chkEnableAutoCompletion);
			Gtk.Table.TableChild w28 = (Gtk.Table.TableChild)this.table3 [this.chkEnableAutoCompletion];
			w28.TopAttach = 2;
			w28.BottomAttach = 3;
			w28.LeftAttach = 2;
			w28.RightAttach = 3;
			w28.XOptions = Gtk.AttachOptions.Fill;
			w28.YOptions = Gtk.AttachOptions.Fill;
			// Container child table3.Gtk.Table+TableChild
			this.chkEnableFolding = new Gtk.CheckButton ();
			this.chkEnableFolding.CanFocus = true;
			this.chkEnableFolding.Name = "chkEnableFolding";
			this.chkEnableFolding.Label = Mono.Unix.Catalog.GetString ("Enable folding");
			this.chkEnableFolding.DrawIndicator = true;
			this.chkEnableFolding.UseUnderline = true;
			this.table3.Add (this.chkEnableFolding);
			Gtk.Table.TableChild w29 = (Gtk.Table.TableChild)this.table3 [this.chkEnableFolding];
			w29.TopAttach = 1;
			w29.BottomAttach = 2;
			w29.LeftAttach = 2;
			w29.RightAttach = 3;
			w29.XOptions = Gtk.AttachOptions.Fill;
			w29.YOptions = Gtk.AttachOptions.Fill;
			// Container child table3.Gtk.Table+TableChild
			this.chkHighlightCaretLine = new Gtk.CheckButton ();
			this.chkHighlightCaretLine.CanFocus = true;
			this.chkHighlightCaretLine.Name = "chkHighlightCaretLine";
			this.chkHighlightCaretLine.Label = Mono.Unix.Catalog.GetString ("Highlight caret line");
			this.chkHighlightCaretLine.DrawIndicator = true;
			this.chkHighlightCaretLine.UseUnderline = true;
			this.table3.Add (this.chkHighlightCaretLine);
			Gtk.Table.TableChild w30 = (Gtk.Table.TableChild)this.table3 [this.chkHighlightCaretLine];
			w30.TopAttach = 1;
			w30.BottomAttach = 2;
			w30.XOptions = Gtk.AttachOptions.Fill;
			w30.YOptions = Gtk.AttachOptions.Fill;
			// Container child table3.Gtk.Table+TableChild
			this.chkHighlightMatchingBrackets = new Gtk.CheckButton ();
			this.chkHighlightMatchingBrackets.CanFocus = true;
			this.chkHighlightMatchingBrackets.Name = "chkHighlightMatchingBrackets";
			this.chkHighlightMatchingBrackets.Label = Mono.Unix.Catalog.GetString ("Highlight matching brackets");
			this.chkHighlightMatchingBrackets.DrawIndicator = true;
			this.chkHighlightMatchingBrackets.UseUnderline = true;
			this.table3.Add (this.chkHighlightMatchingBrackets);
			Gtk.Table.TableChild w31 = (Gtk.Table.TableChild)this.table3 [this.chkHighlightMatchingBrackets];
			w31.TopAttach = 2;
			w31.BottomAttach = 3;
			w31.XOptions = Gtk.AttachOptions.Fill;
			w31.YOptions = Gtk.AttachOptions.Fill;
			// Container child table3.Gtk.Table+TableChild
			this.chkHighlightSyntaxErrors = new Gtk.CheckButton ();
			this.chkHighlightSyntaxErrors.TooltipMarkup = "Highlight typing/syntax errors when you type";
			this.chkHighlightSyntaxErrors.CanFocus = true;
			this.chkHighlightSyntaxErrors.Name = "chkHighlightSyntaxErrors";
			this.chkHighlightSyntaxErrors.Label = Mono.Unix.Catalog.GetString ("Highlight syntax errors");
			this.chkHighlightSyntaxErrors.DrawIndicator = true;
			this.chkHighlightSyntaxErrors.UseUnderline = true;
			this.table3.Add (this.chkHighlightSyntaxErrors);
			Gtk.Table.TableChild w32 = (Gtk.Table.TableChild)this.table3 [this.chkHighlightSyntaxErrors];
			w32.TopAttach = 3;
			w32.BottomAttach = 4;
			w32.XOptions = Gtk.AttachOptions.Fill;
			w32.YOptions = Gtk.AttachOptions.Fill;
			// Container child table3.Gtk.Table+TableChild
			this.chkHighlightVarReferences = new Gtk.CheckButton ();
			this.chkHighlightVarReferences.TooltipMarkup = "Highlight variable references at the cursor position";
			this.chkHighlightVarReferences.CanFocus = true;
			this.chkHighlightVarReferences.Name = "chkHighlightVarReferences";
			this.chkHighlightVarReferences.Label = Mono.Unix.Catalog.GetString ("Highlight variable references");
			this.chkHighlightVarReferences.DrawIndicator = true;
			this.chkHighlightVarReferences.UseUnderline = true;
			this.table3.Add (this.chkHighlightVarReferences);
			Gtk.Table.TableChild w33 = (Gtk.Table.TableChild)this.table3 [this.chkHighlightVarReferences];
			w33.TopAttach = 4;
			w33.BottomAttach = 5;
			w33.XOptions = Gtk.AttachOptions.Fill;
			w33.YOptions = Gtk.AttachOptions.Fill;
			// Container child table3.Gtk.Table+TableChild
			this.chkShowEOLMarkers = new Gtk.CheckButton ();
			this.chkShowEOLMarkers.CanFocus = true;
			this.chkShowEOLMarkers.Name = "chkShowEOLMarkers";
			this.chkShowEOLMarkers.Label = Mono.Unix.Catalog.GetString ("Show end-of-line markers");
			this.chkShowEOLMarkers.DrawIndicator = true;
			this.chkShowEOLMarkers.UseUnderline = true;
			this.table3.Add (this.chkShowEOLMarkers);
			Gtk.Table.TableChild w34 = (Gtk.Table.TableChild)this.table3 [this.chkShowEOLMarkers];
			w34.TopAttach = 1;
			w34.BottomAttach = 2;
			w34.LeftAttach = 1;
			w34.RightAttach = 2;
			w34.XOptions = Gtk.AttachOptions.Fill;
			w34.YOptions = Gtk.AttachOptions.Fill;
			// Container child table3.Gtk.Table+TableChild
			this.chkShowFunctionSeparators = new Gtk.CheckButton ();
			this.chkShowFunctionSeparators.CanFocus = true;
			this.chkShowFunctionSeparators.Name = "chkShowFunctionSeparators";
			this.chkShowFunctionSeparators.Label = Mono.Unix.Catalog.GetString ("Show function separators");
			this.chkShowFunctionSeparators.DrawIndicator = true;
			this.chkShowFunctionSeparators.UseUnderline = true;
			this.table3.Add (this.chkShowFunctionSeparators);
			Gtk.Table.TableChild w35 = (Gtk.Table.TableChild)this.table3 [this.chkShowFunctionSeparators];
			w35.TopAttach = 4;
			w35.BottomAttach = 5;
			w35.LeftAttach = 1;
			w35.RightAttach = 2;
			w35.XOptions = Gtk.AttachOptions.Fill;
			w35.YOptions = Gtk.AttachOptions.Fill;
			// Container child table3.Gtk.Table+TableChild
			this.chkShowHorizontalLines = new Gtk.CheckButton ();
			this.chkShowHorizontalLines.CanFocus = true;
			this.chkShowHorizontalLines.Name = "chkShowHorizontalLines";
			this.chkShowHorizontalLines.Label = Mono.Unix.Catalog.GetString ("Show horizontal lines");
			this.chkShowHorizontalLines.DrawIndicator = true;
			this.chkShowHorizontalLines.UseUnderline = true;
			this.table3.Add (this.chkShowHorizontalLines);
			Gtk.Table.TableChild w36 = (Gtk.Table.TableChild)this.table3 [this.chkShowHorizontalLines];
			w36.TopAttach = 5;
			w36.BottomAttach = 6;
			w36.LeftAttach = 1;
			w36.RightAttach = 2;
			w36.XOptions = Gtk.AttachOptions.Fill;
			w36.YOptions = Gtk.AttachOptions.Fill;
			// Container child table3.Gtk.Table+TableChild
			this.chkShowLineNumbers = new Gtk.CheckButton ();
			this.chkShowLineNumbers.CanFocus = true;
			this.chkShowLineNumbers.Name = "chkShowLineNumbers";
			this.chkShowLineNumbers.Label = Mono.Unix.Catalog.GetString ("Show line numbers");
			this.chkShowLineNumbers.DrawIndicator = true;
			this.chkShowLineNumbers.UseUnderline = true;
			this.table3.Add (this.chkShowLineNumbers);
			Gtk.Table.TableChild w37 = (Gtk.Table.TableChild)this.table3 [this.chkShowLineNumbers];
			w37.TopAttach = 2;
			w37.BottomAttach = 3;
			w37.LeftAttach = 1;
			w37.RightAttach = 2;
			w37.XOptions = Gtk.AttachOptions.Fill;
			w37.YOptions = Gtk.AttachOptions.Fill;
			// Container child table3.Gtk.Table+TableChild
			this.chkShowMaxColumn = new Gtk.CheckButton ();
			this.chkShowMaxColumn.CanFocus = true;
			this.chkShowMaxColumn.Name = "chkShowMaxColumn";
			this.chkShowMaxColumn.Label = Mono.Unix.Catalog.GetString ("Show max column line at");
			this.chkShowMaxColumn.DrawIndicator = true;
			this.chkShowMaxColumn.UseUnderline = true;
			this.table3.Add (this.chkShowMaxColumn);
			Gtk.Table.TableChild w38 = (Gtk.Table.TableChild)this.table3 [this.chkShowMaxColumn];
			w38.TopAttach = 6;
			w38.BottomAttach = 7;
			w38.LeftAttach = 1;
			w38.RightAttach = 2;
			w38.XOptions = Gtk.AttachOptions.Fill;
			w38.YOptions = Gtk.AttachOptions.Fill;
			// Container child table3.Gtk.Table+TableChild
			this.chkShowWhiteSpace = new Gtk.CheckButton ();
			this.chkShowWhiteSpace.CanFocus = true;
			this.chkShowWhiteSpace.Name = "chkShowWhiteSpace";
			this.chkShowWhiteSpace.Label = Mono.Unix.Catalog.GetString ("Show whitespace");
			this.chkShowWhiteSpace.DrawIndicator = true;
			this.chkShowWhiteSpace.UseUnderline = true;
			this.table3.Add (this.chkShowWhiteSpace);
			Gtk.Table.TableChild w39 = (Gtk.Table.TableChild)this.table3 [this.chkShowWhiteSpace];
			w39.TopAttach = 3;
			w39.BottomAttach = 4;
			w39.LeftAttach = 1;
			w39.RightAttach = 2;
			w39.XOptions = Gtk.AttachOptions.Fill;
			w39.YOptions = Gtk.AttachOptions.Fill;
			// Container child table3.Gtk.Table+TableChild
			this.hbox2 = new Gtk.HBox ();
			this.hbox2.Name = "hbox2";
			this.hbox2.Spacing = 6;
			// Container child hbox2.Gtk.Box+BoxChild
			this.label9 = new Gtk.Label ();
			this.label9.WidthRequest = 20;
			this.label9.Name = "label9";
			this.hbox2.Add (this.label9);
			Gtk.Box.BoxChild w40 = (Gtk.Box.BoxChild)this.hbox2 [this.label9];
			w40.Position = 0;
			w40.Expand = false;
			w40.Fill = false;
			// Container child hbox2.Gtk.Box+BoxChild
			this.spinMaxColumn = new Gtk.SpinButton (40, 240, 1);
			this.spinMaxColumn.CanFocus = true;
			this.spinMaxColumn.Name = "spinMaxColumn";
			this.spinMaxColumn.Adjustment.PageIncrement = 10;
			this.spinMaxColumn.ClimbRate = 1;
			this.spinMaxColumn.Numeric = true;
			this.spinMaxColumn.Value = 80;
			this.hbox2.Add (this.spinMaxColumn);
			Gtk.Box.BoxChild w41 = (Gtk.Box.BoxChild)this.hbox2 [this.spinMaxColumn];
			w41.Position = 1;
			w41.Expand = false;
			w41.Fill = false;
			// Container child hbox2.Gtk.Box+BoxChild
			this.label8 = new Gtk.Label ();
			this.label8.Name = "label8";
			this.label8.LabelProp = Mono.Unix.Catalog.GetString ("chars");
			this.hbox2.Add (this.label8);
			Gtk.Box.BoxChild w42 = (Gtk.Box.BoxChild)this.hbox2 [this.label8];
			w42.Position = 2;
			w42.Expand = false;
			w42.Fill = false;
			this.table3.Add (this.hbox2);
			Gtk.Table.TableChild w43 = (Gtk.Table.TableChild)this.table3 [this.hbox2];
			w43.TopAttach = 7;
			w43.BottomAttach = 8;
			w43.LeftAttach = 1;
			w43.RightAttach = 2;
			w43.XOptions = Gtk.AttachOptions.Fill;
			w43.YOptions = Gtk.AttachOptions.Fill;
			// Container child table3.Gtk.Table+TableChild
			this.hbox3 = new Gtk.HBox ();
			this.hbox3.Name = "hbox3";
			this.hbox3.Spacing = 6;
			// Container child hbox3.Gtk.Box+BoxChild
			this.label11 = new Gtk.Label ();
			this.label11.TooltipMarkup = "Starts parsing the document after the specified delay (in milliseconds). This alters the response time of the error corrections when typing in the source code editor.";
			this.label11.WidthRequest = 0;
			this.label11.Name = "label11";
			this.label11.LabelProp = Mono.Unix.Catalog.GetString ("      Parsing delay:");
			this.hbox3.Add (this.label11);
			Gtk.Box.BoxChild w44 = (Gtk.Box.BoxChild)this.hbox3 [this.label11];
			w44.Position = 0;
			w44.Expand = false;
			w44.Fill = false;
			// Container child hbox3.Gtk.Box+BoxChild
			this.spinParsingDelay = new Gtk.SpinButton (500, 30000, 50);
			this.spinParsingDelay.CanFocus = true;
			this.spinParsingDelay.Name = "spinParsingDelay";
			this.spinParsingDelay.Adjustment.PageIncrement = 100;
			this.spinParsingDelay.ClimbRate = 100;
			this.spinParsingDelay.Numeric = true;
			this.spinParsingDelay.Value = 650;
			this.hbox3.Add (this.spinParsingDelay);
			Gtk.Box.BoxChild w45 = (Gtk.Box.BoxChild)this.hbox3 [this.spinParsingDelay];
			w45.Position = 1;
			w45.Expand = false;
			w45.Fill = false;
			// Container child hbox3.Gtk.Box+BoxChild
			this.label12 = new Gtk.Label ();
			this.label12.Name = "label12";
			this.label12.LabelProp = Mono.Unix.Catalog.GetString ("msec");
			this.hbox3.Add (this.label12);
			Gtk.Box.BoxChild w46 = (Gtk.Box.BoxChild)this.hbox3 [this.label12];
			w46.Position = 2;
			w46.Expand = false;
			w46.Fill = false;
			this.table3.Add (this.hbox3);
			Gtk.Table.TableChild w47 = (Gtk.Table.TableChild)this.table3 [this.hbox3];
			w47.TopAttach = 4;
			w47.BottomAttach = 5;
			w47.LeftAttach = 2;
			w47.RightAttach = 3;
			w47.XOptions = Gtk.AttachOptions.Fill;
			w47.YOptions = Gtk.AttachOptions.Fill;
			// Container child table3.Gtk.Table+TableChild
			this.label1 = new Gtk.Label ();
			this.label1.Name = "label1";
			this.label1.LabelProp = Mono.Unix.Catalog.GetString ("<b>Highlighting</b>");
			this.label1.UseMarkup = true;
			this.table3.Add (this.label1);
			Gtk.Table.TableChild w48 = (Gtk.Table.TableChild)this.table3 [this.label1];
			w48.XOptions = Gtk.AttachOptions.Fill;
			w48.YOptions = Gtk.AttachOptions.Fill;
			// Container child table3.Gtk.Table+TableChild
			this.label6 = new Gtk.Label ();
			this.label6.Name = "label6";
			this.label6.LabelProp = Mono.Unix.Catalog.GetString ("<b>Display</b>");
			this.label6.UseMarkup = true;
			this.table3.Add (this.label6);
			Gtk.Table.TableChild w49 = (Gtk.Table.TableChild)this.table3 [this.label6];
			w49.LeftAttach = 1;
			w49.RightAttach = 2;
			w49.XOptions = Gtk.AttachOptions.Fill;
			w49.YOptions = Gtk.AttachOptions.Fill;
			// Container child table3.Gtk.Table+TableChild
			this.label7 = new Gtk.Label ();
			this.label7.Name = "label7";
			this.label7.LabelProp = Mono.Unix.Catalog.GetString ("<b>Folding and auto completion</b>");
			this.label7.UseMarkup = true;
			this.table3.Add (this.label7);
			Gtk.Table.TableChild w50 = (Gtk.Table.TableChild)this.table3 [this.label7];
			w50.LeftAttach = 2;
			w50.RightAttach = 3;
			w50.XOptions = Gtk.AttachOptions.Fill;
			w50.YOptions = Gtk.AttachOptions.Fill;
			this.vbox3.Add (this.table3);
			Gtk.Box.BoxChild w51 = (Gtk.Box.BoxChild)this.vbox3 [this.table3];
			w51.Position = 1;
			w51.Expand = false;
			w51.Fill = false;
			this.expander2.Add (this.vbox3);
			this.GtkLabel20 = new Gtk.Label ();
			this.GtkLabel20.Name = "GtkLabel20";
			this.GtkLabel20.LabelProp = Mono.Unix.Catalog.GetString ("<b>Settings</b>");
			this.GtkLabel20.UseMarkup = true;
			this.GtkLabel20.UseUnderline = true;
			this.expander2.LabelWidget = this.GtkLabel20;
			this.vbox4.Add (this.expander2);
			Gtk.Box.BoxChild w52 = (Gtk.Box.BoxChild)this.vbox4 [this.expander2];
			w52.Position = 0;
			w52.Expand = false;
			w52.Fill = false;
			// Container child vbox4.Gtk.Box+BoxChild
			this.hseparator4 = new Gtk.HSeparator ();
			this.hseparator4.Name = "hseparator4";
			this.vbox4.Add (this.hseparator4);
			Gtk.Box.BoxChild w53 = (Gtk.Box.BoxChild)this.vbox4 [this.hseparator4];
			w53.Position = 1;
			w53.Expand = false;
			w53.Fill = false;
			// Container child vbox4.Gtk.Box+BoxChild
			this.expander3 = new Gtk.Expander (null);
			this.expander3.CanFocus = true;
			this.expander3.Name = "expander3";
			this.expander3.Expanded = true;
			this.expander3.Spacing = 4;
			this.expander3.BorderWidth = 4;
			// Container child expander3.Gtk.Container+ContainerChild
			this.table4 = new Gtk.Table (1, 2, false);
			this.table4.Name = "table4";
			this.table4.RowSpacing = 6;
			this.table4.ColumnSpacing = 6;
			// Container child table4.Gtk.Table+TableChild
			this.chkAutoSaveWhenCompiling = new Gtk.CheckButton ();
			this.chkAutoSaveWhenCompiling.TooltipMarkup = "Saves documents automatically when compiling/starting programs";
			this.chkAutoSaveWhenCompiling.CanFocus = true;
			this.chkAutoSaveWhenCompiling.Name = "chkAutoSaveWhenCompiling";
			this.chkAutoSaveWhenCompiling.Label = Mono.Unix.Catalog.GetString ("Automatically save before compiling/running");
			this.chkAutoSaveWhenCompiling.DrawIndicator = true;
			this.chkAutoSaveWhenCompiling.UseUnderline = true;
			this.table4.Add (this.chkAutoSaveWhenCompiling);
			Gtk.Table.TableChild w54 = (Gtk.Table.TableChild)this.table4 [this.chkAutoSaveWhenCompiling];
			w54.YOptions = Gtk.AttachOptions.Fill;
			this.expander3.Add (this.table4);
			this.GtkLabel21 = new Gtk.Label ();
			this.GtkLabel21.Name = "GtkLabel21";
			this.GtkLabel21.LabelProp = Mono.Unix.Catalog.GetString ("<b>Saving</b>");
			this.GtkLabel21.UseMarkup = true;
			this.GtkLabel21.UseUnderline = true;
			this.expander3.LabelWidget = this.GtkLabel21;
			this.vbox4.Add (this.expander3);
			Gtk.Box.BoxChild w55 = (Gtk.Box.BoxChild)this.vbox4 [this.expander3];
			w55.Position = 2;
			w55.Expand = false;
			w55.Fill = false;
			this.notebook1.Add (this.vbox4);
			// The Code editor page is placed at notebook position 1, after General.
			Gtk.Notebook.NotebookChild w56 = (Gtk.Notebook.NotebookChild)this.notebook1 [this.vbox4];
			w56.Position = 1;
			// Notebook tab
			this.label14 = new Gtk.Label ();
			this.label14.Name = "label14";
			this.label14.LabelProp = Mono.Unix.Catalog.GetString ("Code editor");
			this.notebook1.SetTabLabel (this.vbox4, this.label14);
			this.label14.ShowAll ();
			// Container child notebook1.Gtk.Notebook+NotebookChild
			this.vbox5 = new Gtk.VBox ();
			this.vbox5.Name = "vbox5";
			this.vbox5.Spacing = 6;
			this.vbox5.BorderWidth = 7;
			// Container child vbox5.Gtk.Box+BoxChild
			this.label19 = new Gtk.Label ();
			this.label19.WidthRequest = 560;
			this.label19.Name = "label19";
			this.label19.Xalign = 0F;
			this.label19.LabelProp = Mono.Unix.Catalog.GetString ("This tab page allows you to filter out some of the error messages, info messages, warnings and optimization hints that the Quasar compiler produces (especially if the messages are not useful in the current development stage). The messages can be re-enabled at any time in the future.");
			this.label19.Wrap = true;
			this.vbox5.Add (this.label19);
			Gtk.Box.BoxChild w57 = (Gtk.Box.BoxChild)this.vbox5 [this.label19];
			w57.Position = 0;
			w57.Expand = false;
			w57.Fill = false;
			// Container child vbox5.Gtk.Box+BoxChild
			this.hbox4 = new Gtk.HBox ();
			this.hbox4.Name = "hbox4";
			this.hbox4.Spacing = 6;
			// Container child hbox4.Gtk.Box+BoxChild
			this.label18 = new Gtk.Label ();
			this.label18.Name = "label18";
			this.label18.LabelProp = Mono.Unix.Catalog.GetString ("Preset:");
			this.hbox4.Add (this.label18);
			Gtk.Box.BoxChild w58 = (Gtk.Box.BoxChild)this.hbox4 [this.label18];
			w58.Position = 0;
			w58.Expand = false;
			w58.Fill = false;
			// Container child hbox4.Gtk.Box+BoxChild
			this.cmbPreset = Gtk.ComboBox.NewText ();
			this.cmbPreset.AppendText (Mono.Unix.Catalog.GetString ("Novice"));
			this.cmbPreset.AppendText (Mono.Unix.Catalog.GetString ("Intermediate"));
			this.cmbPreset.AppendText (Mono.Unix.Catalog.GetString ("Guru"));
			this.cmbPreset.AppendText (Mono.Unix.Catalog.GetString ("Custom"));
			this.cmbPreset.Name = "cmbPreset";
			this.hbox4.Add (this.cmbPreset);
			Gtk.Box.BoxChild w59 = (Gtk.Box.BoxChild)this.hbox4 [this.cmbPreset];
			w59.Position = 1;
			w59.Expand = false;
			w59.Fill = false;
			this.vbox5.Add (this.hbox4);
			Gtk.Box.BoxChild w60 = (Gtk.Box.BoxChild)this.vbox5 [this.hbox4];
			w60.Position = 1;
			w60.Expand = false;
			w60.Fill = false;
			// Container child vbox5.Gtk.Box+BoxChild
			this.swMessageFilters = new Gtk.ScrolledWindow ();
			this.swMessageFilters.Name = "swMessageFilters";
			this.swMessageFilters.HscrollbarPolicy = Gtk.PolicyType.Never;
			this.swMessageFilters.ShadowType = Gtk.ShadowType.In;
			// Container child swMessageFilters.Gtk.Container+ContainerChild
			this.tvMessageFilters = new Gtk.TreeView ();
			this.tvMessageFilters.CanFocus = true;
			this.tvMessageFilters.Name = "tvMessageFilters";
			this.swMessageFilters.Add (this.tvMessageFilters);
			this.vbox5.Add (this.swMessageFilters);
			Gtk.Box.BoxChild w61 = (Gtk.Box.BoxChild)this.vbox5 [this.swMessageFilters];
			// Only Position is set, leaving Expand and Fill at their defaults.
			w61.Position = 2;
			this.notebook1.Add (this.vbox5);
			Gtk.Notebook.NotebookChild w62 = (Gtk.Notebook.NotebookChild)this.notebook1 [this.vbox5];
			w62.Position = 2;
			// Notebook tab
			this.label17 = new Gtk.Label ();
			this.label17.Name = "label17";
			this.label17.LabelProp = Mono.Unix.Catalog.GetString ("Warning / optimization / hint reporting");
			this.notebook1.SetTabLabel (this.vbox5, this.label17);
			this.label17.ShowAll ();
			// Container child notebook1.Gtk.Notebook+NotebookChild
			this.vbox6 = new Gtk.VBox ();
			this.vbox6.Name = "vbox6";
			this.vbox6.Spacing = 6;
			this.vbox6.BorderWidth = 12;
			// Container child vbox6.Gtk.Box+BoxChild
			this.table6 = new Gtk.Table (1, 3, false);
			this.table6.Name = "table6";
			this.table6.RowSpacing = 6;
			this.table6.ColumnSpacing = 6;
			// Container child table6.Gtk.Table+TableChild
			this.cmbPythonEnvironment = Gtk.ComboBox.NewText ();
			this.cmbPythonEnvironment.WidthRequest = 260;
			this.cmbPythonEnvironment.Name = "cmbPythonEnvironment";
			this.table6.Add (this.cmbPythonEnvironment);
			Gtk.Table.TableChild w63 = (Gtk.Table.TableChild)this.table6 [this.cmbPythonEnvironment];
			w63.LeftAttach = 1;
			w63.RightAttach = 2;
			w63.XOptions = Gtk.AttachOptions.Fill;
			w63.YOptions = Gtk.AttachOptions.Fill;
			// Container child table6.Gtk.Table+TableChild
			this.label21 = new Gtk.Label ();
			this.label21.Name = "label21";
			this.label21.LabelProp = Mono.Unix.Catalog.GetString ("Python environment:");
			this.table6.Add (this.label21);
			Gtk.Table.TableChild w64 = (Gtk.Table.TableChild)this.table6 [this.label21];
			w64.XOptions = Gtk.AttachOptions.Fill;
			w64.YOptions = Gtk.AttachOptions.Fill;
			this.vbox6.Add (this.table6);
			Gtk.Box.BoxChild w65 = (Gtk.Box.BoxChild)this.vbox6 [this.table6];
			w65.Position = 0;
			w65.Expand = false;
			w65.Fill = false;
			this.notebook1.Add (this.vbox6);
			Gtk.Notebook.NotebookChild w66 = (Gtk.Notebook.NotebookChild)this.notebook1 [this.vbox6];
			w66.Position = 3;
			// Notebook tab
			this.label20 = new Gtk.Label ();
			this.label20.Name = "label20";
			this.label20.LabelProp = Mono.Unix.Catalog.GetString ("Python");
			this.notebook1.SetTabLabel (this.vbox6, this.label20);
			this.label20.ShowAll ();
			// Container child notebook1.Gtk.Notebook+NotebookChild
			this.vbox7 = new Gtk.VBox ();
			this.vbox7.Name = "vbox7";
			this.vbox7.Spacing = 6;
			this.vbox7.BorderWidth = 12;
			// Container child vbox7.Gtk.Box+BoxChild
			this.table7 = new Gtk.Table (2, 3, false);
			this.table7.Name = "table7";
			this.table7.RowSpacing = 6;
			this.table7.ColumnSpacing = 6;
			// Container child table7.Gtk.Table+TableChild
			this.chkAllowLocalConnections = new Gtk.CheckButton ();
			this.chkAllowLocalConnections.CanFocus = true;
			this.chkAllowLocalConnections.Name = "chkAllowLocalConnections";
			this.chkAllowLocalConnections.Label = Mono.Unix.Catalog.GetString ("Only allow local connections");
			this.chkAllowLocalConnections.DrawIndicator = true;
			this.chkAllowLocalConnections.UseUnderline = true;
			this.table7.Add (this.chkAllowLocalConnections);
			Gtk.Table.TableChild w67 = (Gtk.Table.TableChild)this.table7 [this.chkAllowLocalConnections];
			w67.LeftAttach = 2;
			w67.RightAttach = 3;
			w67.YOptions = Gtk.AttachOptions.Fill;
			// Container child table7.Gtk.Table+TableChild
			this.chkDebugAllowLocalConnections = new Gtk.CheckButton ();
			this.chkDebugAllowLocalConnections.CanFocus = true;
			this.chkDebugAllowLocalConnections.Name = "chkDebugAllowLocalConnections";
			this.chkDebugAllowLocalConnections.Label = Mono.Unix.Catalog.GetString ("Only allow local connections");
			this.chkDebugAllowLocalConnections.DrawIndicator = true;
			this.chkDebugAllowLocalConnections.UseUnderline = true;
			this.table7.Add (this.chkDebugAllowLocalConnections);
			Gtk.Table.TableChild w68 = (Gtk.Table.TableChild)this.table7 [this.chkDebugAllowLocalConnections];
			w68.TopAttach = 1;
			w68.BottomAttach = 2;
			w68.LeftAttach = 2;
			w68.RightAttach = 3;
			w68.YOptions = Gtk.AttachOptions.Fill;
			// Container child table7.Gtk.Table+TableChild
			this.label22 = new Gtk.Label ();
			this.label22.Name = "label22";
			this.label22.Xalign = 0F;
			this.label22.LabelProp = Mono.Unix.Catalog.GetString ("Quasar Server port:");
			this.table7.Add (this.label22);
			Gtk.Table.TableChild w69 = (Gtk.Table.TableChild)this.table7 [this.label22];
			w69.XOptions = Gtk.AttachOptions.Fill;
			w69.YOptions = Gtk.AttachOptions.Fill;
			// Container child table7.Gtk.Table+TableChild
			this.label24 = new Gtk.Label ();
			this.label24.Name = "label24";
			this.label24.Xalign = 0F;
			this.label24.LabelProp = Mono.Unix.Catalog.GetString ("Quasar Server debugging port:");
			this.table7.Add (this.label24);
			Gtk.Table.TableChild w70 = (Gtk.Table.TableChild)this.table7 [this.label24];
			w70.TopAttach = 1;
			w70.BottomAttach = 2;
			w70.XOptions = Gtk.AttachOptions.Fill;
			w70.YOptions = Gtk.AttachOptions.Fill;
			// Container child table7.Gtk.Table+TableChild
			this.txtServerDebuggingPort = new Gtk.Entry ();
			this.txtServerDebuggingPort.TooltipMarkup = "Sets the port used for running Quasar Server. Note that the server needs to be started separately (using the IDE or using Quasar.Spectroscope.exe --server).";
			this.txtServerDebuggingPort.CanFocus = true;
			this.txtServerDebuggingPort.Name = "txtServerDebuggingPort";
			this.txtServerDebuggingPort.IsEditable = true;
			this.txtServerDebuggingPort.InvisibleChar = '●';
			this.table7.Add (this.txtServerDebuggingPort);
			Gtk.Table.TableChild w71 = (Gtk.Table.TableChild)this.table7 [this.txtServerDebuggingPort];
			w71.TopAttach = 1;
			w71.BottomAttach = 2;
			w71.LeftAttach = 1;
			w71.RightAttach = 2;
			w71.YOptions = Gtk.AttachOptions.Fill;
			// Container child table7.Gtk.Table+TableChild
			this.txtServerPort = new Gtk.Entry ();
			this.txtServerPort.TooltipMarkup = "Sets the port used for running Quasar Server. Note that the server needs to be started separately (using Quasar.exe --server).";
			this.txtServerPort.CanFocus = true;
			this.txtServerPort.Name = "txtServerPort";
			this.txtServerPort.IsEditable = true;
			this.txtServerPort.InvisibleChar = '●';
			this.table7.Add (this.txtServerPort);
			Gtk.Table.TableChild w72 = (Gtk.Table.TableChild)this.table7 [this.txtServerPort];
			w72.LeftAttach = 1;
			w72.RightAttach = 2;
			w72.YOptions = Gtk.AttachOptions.Fill;
			this.vbox7.Add (this.table7);
			Gtk.Box.BoxChild w73 = (Gtk.Box.BoxChild)this.vbox7 [this.table7];
			w73.Position = 0;
			w73.Expand = false;
			w73.Fill = false;
			this.notebook1.Add (this.vbox7);
			Gtk.Notebook.NotebookChild w74 = (Gtk.Notebook.NotebookChild)this.notebook1 [this.vbox7];
			w74.Position = 4;
			// Notebook tab
			this.label23 = new Gtk.Label ();
			this.label23.Name = "label23";
			this.label23.LabelProp = Mono.Unix.Catalog.GetString ("Remote connections");
			this.notebook1.SetTabLabel (this.vbox7, this.label23);
			this.label23.ShowAll ();
			// The finished notebook goes into the dialog's content box at position 0.
			w1.Add (this.notebook1);
			Gtk.Box.BoxChild w75 = (Gtk.Box.BoxChild)w1 [this.notebook1];
			w75.Position = 0;
			// Internal child Quasar.Redshift.PreferencesDialog.ActionArea
			Gtk.HButtonBox w76 = this.ActionArea;
			w76.Name = "dialog1_ActionArea";
			w76.Spacing = 10;
			w76.BorderWidth = 5;
			w76.LayoutStyle = Gtk.ButtonBoxStyle.End;
			// Container child dialog1_ActionArea.Gtk.ButtonBox+ButtonBoxChild
			this.buttonCancel = new Gtk.Button ();
			this.buttonCancel.CanDefault = true;
			this.buttonCancel.CanFocus = true;
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.UseStock = true;
			this.buttonCancel.UseUnderline = true;
			this.buttonCancel.Label = "gtk-cancel";
			// Clicking makes the dialog emit Response with ResponseType.Cancel. Nothing in Build
			// connects that response to the Cancel method.
			this.AddActionWidget (this.buttonCancel, Gtk.ResponseType.Cancel);
			Gtk.ButtonBox.ButtonBoxChild w77 = (Gtk.ButtonBox.ButtonBoxChild)w76 [this.buttonCancel];
			w77.Expand = false;
			w77.Fill = false;
			// Container child dialog1_ActionArea.Gtk.ButtonBox+ButtonBoxChild
			this.buttonApply = new Gtk.Button ();
			this.buttonApply.CanFocus = true;
			this.buttonApply.Name = "buttonApply";
			this.buttonApply.UseUnderline = true;
			this.buttonApply.Label = Mono.Unix.Catalog.GetString ("Apply");
			// Emits ResponseType.Apply. Unlike Cancel and OK, this button has no CanDefault and no
			// stock label.
			this.AddActionWidget (this.buttonApply, Gtk.ResponseType.Apply);
			Gtk.ButtonBox.ButtonBoxChild w78 = (Gtk.ButtonBox.ButtonBoxChild)w76 [this.buttonApply];
			w78.Position = 1;
			w78.Expand = false;
			w78.Fill = false;
			// Container child dialog1_ActionArea.Gtk.ButtonBox+ButtonBoxChild
			this.buttonOk = new Gtk.Button ();
			this.buttonOk.CanDefault = true;
			this.buttonOk.CanFocus = true;
			this.buttonOk.Name = "buttonOk";
			this.buttonOk.UseStock = true;
			this.buttonOk.UseUnderline = true;
			this.buttonOk.Label = "gtk-ok";
			// Emits ResponseType.Ok and uses the stock OK label.
			this.AddActionWidget (this.buttonOk, Gtk.ResponseType.Ok);
			Gtk.ButtonBox.ButtonBoxChild w79 = (Gtk.ButtonBox.ButtonBoxChild)w76 [this.buttonOk];
			w79.Position = 2;
			w79.Expand = false;
			w79.Fill = false;
			// Shows every widget built above through the content child, then sets the default size
			// and shows the window itself.
			if (this.Child != null) {
				this.Child.ShowAll ();
			}
			// Default size of 662 by 456 pixels, used when the window is first shown.
			this.DefaultWidth = 662;
			this.DefaultHeight = 456;
			this.Show ();
		}
	}
}
