/*
 * Builds the whole widget tree of the program settings dialog in one method: a notebook of six
 * pages (compiler front-end, compiler back-end, JIT compiler, runtime, debugging and profiling),
 * plus Cancel and OK buttons in the dialog's action area. Each page stacks expanders, and each
 * expander holds a table that pairs a caption in column 0 with an input in column 1 (check
 * buttons, combo boxes, spin buttons or radio buttons). Every widget is created, configured, added
 * to its container, and then placed by editing the container's child record: table cell, box
 * position or notebook page index. The widgets are stored in instance fields rather than locals,
 * so they stay reachable after Build returns. At the end the whole tree is shown at once, one
 * empty label is hidden again, the dialog gets its default size, and the dialog itself is shown.
 */
using Gtk;
using Gdk;
using System;
using System.Runtime.InteropServices;

namespace Quasar.Redshift.GUI.Dialogs
{
	public partial class ProgramSettings : Gtk.Dialog
	{
		/// <summary>
		/// Creates every widget anew and adds it to the dialog without removing anything first. A
		/// second call would therefore add a second notebook to the dialog's VBox and a second
		/// Cancel/OK pair to the action area. The order inside the method matters in one place:
		/// label33 is hidden only after Child.ShowAll has run, because ShowAll would make it
		/// visible again.
		/// </summary>
		protected virtual void Build ()
		{
			// Runs before any property of the dialog is set or any child widget is created, so
			// whatever it prepares is already in place for the rest of the method.
			Stetic.Gui.Initialize (this);
			// Widget Quasar.Redshift.GUI.Dialogs.ProgramSettings
			this.Name = "Quasar.Redshift.GUI.Dialogs.ProgramSettings";
			// The value 4 of Gtk.WindowPosition is CenterOnParent, so the dialog opens centred
			// over its transient parent window rather than at a place chosen by the window
			// manager.
			this.WindowPosition = ((global::Gtk.WindowPosition)(4));
			// Keeps a 4-pixel gap between the dialog's edge and its content. The inner VBox adds
			// another 2 pixels of its own.
			this.BorderWidth = ((uint)(4));
			// Internal child Quasar.Redshift.GUI.Dialogs.ProgramSettings.VBox
			global::Gtk.VBox w1 = this.VBox;
			// w1 is the dialog's built-in VBox, which already holds the action area. The notebook
			// is added to it near the end of Build and given position 0, so it sits above the
			// buttons.
			w1.Name = "dialog1_VBox";
			// Adds a 2-pixel border inside the dialog VBox, on top of the dialog's own 4-pixel
			// border.
			w1.BorderWidth = ((uint)(2));
			// Container child dialog1_VBox.Gtk.Box+BoxChild
			this.notebook = new global::Gtk.Notebook ();
			// Lets the notebook take keyboard focus, so its tabs can be switched with the
			// keyboard.
			this.notebook.CanFocus = true;
			this.notebook.Name = "notebook";
			// Index 4 is assigned while the notebook has no pages yet. Index 4 is the slot the
			// Debugging page takes later, when its NotebookChild position is set to 4.
			this.notebook.CurrentPage = 4;
			// Container child notebook.Gtk.Notebook+NotebookChild
			this.vbox2 = new global::Gtk.VBox ();
			// vbox2 becomes the first notebook page ("Compiler front-end"). It stacks three
			// expanders: general settings, compilation and module search path.
			this.vbox2.Name = "vbox2";
			// Spacing 6 puts 6 pixels between the stacked expanders. The 2-pixel border keeps them
			// off the notebook's page edge.
			this.vbox2.Spacing = 6;
			this.vbox2.BorderWidth = ((uint)(2));
			// Container child vbox2.Gtk.Box+BoxChild
			this.expander1 = new global::Gtk.Expander (null);
			this.expander1.CanFocus = true;
			this.expander1.Name = "expander1";
			// Expanded true shows the content when the dialog opens, rather than only the
			// clickable header. Spacing 5 separates the header from the table below it.
			this.expander1.Expanded = true;
			this.expander1.Spacing = 5;
			this.expander1.BorderWidth = ((uint)(5));
			// Container child expander1.Gtk.Container+ContainerChild
			this.tableGeneralSettings = new global::Gtk.Table (((uint)(4)), ((uint)(2)), false);
			this.tableGeneralSettings.Name = "tableGeneralSettings";
			this.tableGeneralSettings.RowSpacing = ((uint)(2));
			// 18 pixels between the caption column and the input column, and 2 pixels between
			// rows.
			this.tableGeneralSettings.ColumnSpacing = ((uint)(18));
			// Container child tableGeneralSettings.Gtk.Table+TableChild
			this.chkBackgroundCompilation = new global::Gtk.CheckButton ();
			// Tooltip texts are assigned as they are, while button labels go through
			// Catalog.GetString. Only the labels are therefore looked up in the translation
			// catalog. TooltipMarkup is parsed as Pango markup, so a literal '<' or '&' in such a
			// string would have to be escaped.
			this.chkBackgroundCompilation.TooltipMarkup = "Performs compilation in the background, which allows autocompletion and introspection results to be faster available.";
			this.chkBackgroundCompilation.CanFocus = true;
			this.chkBackgroundCompilation.Name = "chkBackgroundCompilation";
			this.chkBackgroundCompilation.Label = global::Mono.Unix.Catalog.GetString ("Compile in background");
			// Active true makes the box start checked in the widget tree built here.
			this.chkBackgroundCompilation.Active = true;
			this.chkBackgroundCompilation.DrawIndicator = true;
			// UseUnderline makes an underscore in the label mark the next character as the
			// keyboard mnemonic. This label contains no underscore, so it has no mnemonic.
			this.chkBackgroundCompilation.UseUnderline = true;
			// Gtk.Table's Add attaches the child at cell (0,1,0,1) with Expand|Fill in both
			// directions. The TableChild fetched through the table indexer on the next line is
			// then edited to move the child and change those options.
			this.tableGeneralSettings.Add (this.chkBackgroundCompilation);
			global::Gtk.Table.TableChild w2 = ((global::Gtk.Table.TableChild)(this.tableGeneralSettings [this.chkBackgroundCompilation]));
			// TopAttach 1 and BottomAttach 2 put the check box in row 1. Left and right attach
			// stay at the defaults from Add, so it spans column 0 only.
			w2.TopAttach = ((uint)(1));
			w2.BottomAttach = ((uint)(2));
			// The value 4 of Gtk.AttachOptions is Fill alone: the child fills its cell but, unlike
			// the Expand|Fill default, does not claim extra space when the table grows.
			w2.XOptions = ((global::Gtk.AttachOptions)(4));
			w2.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child tableGeneralSettings.Gtk.Table+TableChild
			this.chkIncrementalCompilation = new global::Gtk.CheckButton ();
			this.chkIncrementalCompilation.TooltipMarkup = "Speeds up the compilation by processing each Quasar module individually. When a program is re-compiled, modules only need to be re-processed whenever they have been changed.";
			this.chkIncrementalCompilation.CanFocus = true;
			this.chkIncrementalCompilation.Name = "chkIncrementalCompilation";
			this.chkIncrementalCompilation.Label = global::Mono.Unix.Catalog.GetString ("Compile incrementally");
			this.chkIncrementalCompilation.Active = true;
			this.chkIncrementalCompilation.DrawIndicator = true;
			this.chkIncrementalCompilation.UseUnderline = true;
			this.tableGeneralSettings.Add (this.chkIncrementalCompilation);
			// No attach values are changed for this child, so it keeps the cell Add gave it: row
			// 0, column 0.
			global::Gtk.Table.TableChild w3 = ((global::Gtk.Table.TableChild)(this.tableGeneralSettings [this.chkIncrementalCompilation]));
			w3.XOptions = ((global::Gtk.AttachOptions)(4));
			w3.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child tableGeneralSettings.Gtk.Table+TableChild
			this.chkParallelBackEndCompilation = new global::Gtk.CheckButton ();
			this.chkParallelBackEndCompilation.TooltipMarkup = "Speeds up the compilation by distributing the tasks over multiple cores. This option currently only affects the back-end compilation (i.e., compilation of CUDA and C++ code)";
			this.chkParallelBackEndCompilation.CanFocus = true;
			this.chkParallelBackEndCompilation.Name = "chkParallelBackEndCompilation";
			this.chkParallelBackEndCompilation.Label = global::Mono.Unix.Catalog.GetString ("Multi-core compilation");
			this.chkParallelBackEndCompilation.Active = true;
			this.chkParallelBackEndCompilation.DrawIndicator = true;
			this.chkParallelBackEndCompilation.UseUnderline = true;
			this.tableGeneralSettings.Add (this.chkParallelBackEndCompilation);
			global::Gtk.Table.TableChild w4 = ((global::Gtk.Table.TableChild)(this.tableGeneralSettings [this.chkParallelBackEndCompilation]));
			// LeftAttach 1 and RightAttach 2 move the check box into column 1 of row 0, beside
			// incremental compilation.
			w4.LeftAttach = ((uint)(1));
			w4.RightAttach = ((uint)(2));
			w4.XOptions = ((global::Gtk.AttachOptions)(4));
			w4.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child tableGeneralSettings.Gtk.Table+TableChild
			this.cmdCodeWorkbenchVerbosityLevel = Gtk.ComboBox.NewText ();
			this.cmdCodeWorkbenchVerbosityLevel.AppendText (global::Mono.Unix.Catalog.GetString ("None"));
			this.cmdCodeWorkbenchVerbosityLevel.AppendText (global::Mono.Unix.Catalog.GetString ("Log intermediate passes"));
			this.cmdCodeWorkbenchVerbosityLevel.AppendText (global::Mono.Unix.Catalog.GetString ("Log intermediate passes and subpasses"));
			// Set after the items are appended. The tooltip applies to the whole combo, not to
			// single entries.
			this.cmdCodeWorkbenchVerbosityLevel.TooltipMarkup = "Indicates how Quasar collects intermediate data for populating the code workbench window. If none, no intermediate data is collected (speeding up the compilation). Otherwise, intermediate data is collected on either optimization pass level or optimization sub-pass level.";
			this.cmdCodeWorkbenchVerbosityLevel.Name = "cmdCodeWorkbenchVerbosityLevel";
			// Active 0 selects the first appended entry, "None". Before any assignment a text
			// combo has no active entry (-1).
			this.cmdCodeWorkbenchVerbosityLevel.Active = 0;
			this.tableGeneralSettings.Add (this.cmdCodeWorkbenchVerbosityLevel);
			global::Gtk.Table.TableChild w5 = ((global::Gtk.Table.TableChild)(this.tableGeneralSettings [this.cmdCodeWorkbenchVerbosityLevel]));
			// Rows 2–3 and columns 1–2 place the combo in row 2, column 1, to the right of
			// label34.
			w5.TopAttach = ((uint)(2));
			w5.BottomAttach = ((uint)(3));
			w5.LeftAttach = ((uint)(1));
			w5.RightAttach = ((uint)(2));
			w5.XOptions = ((global::Gtk.AttachOptions)(4));
			w5.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child tableGeneralSettings.Gtk.Table+TableChild
			this.label33 = new global::Gtk.Label ();
			this.label33.Name = "label33";
			this.label33.Xalign = 0F;
			this.label33.UseUnderline = true;
			this.tableGeneralSettings.Add (this.label33);
			global::Gtk.Table.TableChild w6 = ((global::Gtk.Table.TableChild)(this.tableGeneralSettings [this.label33]));
			w6.TopAttach = ((uint)(3));
			w6.BottomAttach = ((uint)(4));
			w6.XOptions = ((global::Gtk.AttachOptions)(4));
			w6.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child tableGeneralSettings.Gtk.Table+TableChild
			this.label34 = new global::Gtk.Label ();
			this.label34.Name = "label34";
			// No Xalign is set here, so the caption keeps GTK's default centring within its cell.
			// The other captions on this page set Xalign 0 for left alignment.
			this.label34.LabelProp = global::Mono.Unix.Catalog.GetString ("Code workbench verbosity level");
			this.tableGeneralSettings.Add (this.label34);
			global::Gtk.Table.TableChild w7 = ((global::Gtk.Table.TableChild)(this.tableGeneralSettings [this.label34]));
			// Row 2, column 0 pairs this caption with the verbosity combo placed in the same row.
			w7.TopAttach = ((uint)(2));
			w7.BottomAttach = ((uint)(3));
			w7.XOptions = ((global::Gtk.AttachOptions)(4));
			w7.YOptions = ((global::Gtk.AttachOptions)(4));
			// The finished table becomes the single child of the expander. A Gtk.Expander, like
			// any Bin, holds only one child.
			this.expander1.Add (this.tableGeneralSettings);
			this.GtkLabel8 = new global::Gtk.Label ();
			this.GtkLabel8.Name = "GtkLabel8";
			// The <b> tags render bold only because UseMarkup is set below. Without it they would
			// appear as literal text.
			this.GtkLabel8.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>General settings</b>");
			this.GtkLabel8.UseMarkup = true;
			this.GtkLabel8.UseUnderline = true;
			// Replaces the expander's header with this label. The header itself toggles the
			// expander when clicked.
			this.expander1.LabelWidget = this.GtkLabel8;
			// Adds the first section to the page's VBox. Add packs it with expand and fill on, and
			// the next lines turn both off.
			this.vbox2.Add (this.expander1);
			global::Gtk.Box.BoxChild w9 = ((global::Gtk.Box.BoxChild)(this.vbox2 [this.expander1]));
			// Position 0 makes it the top section. With Expand and Fill false it keeps its natural
			// height, so spare height on the page stays unused below the last section instead of
			// being shared out.
			w9.Position = 0;
			w9.Expand = false;
			w9.Fill = false;
			// Container child vbox2.Gtk.Box+BoxChild
			this.expander2 = new global::Gtk.Expander (null);
			this.expander2.CanFocus = true;
			this.expander2.Name = "expander2";
			this.expander2.Expanded = true;
			this.expander2.Spacing = 5;
			this.expander2.BorderWidth = ((uint)(5));
			// Container child expander2.Gtk.Container+ContainerChild
			this.tableCompilerProperties = new global::Gtk.Table (((uint)(6)), ((uint)(2)), false);
			this.tableCompilerProperties.Name = "tableCompilerProperties";
			this.tableCompilerProperties.RowSpacing = ((uint)(2));
			this.tableCompilerProperties.ColumnSpacing = ((uint)(18));
			// Container child tableCompilerProperties.Gtk.Table+TableChild
			this.chkNaNChecks = new global::Gtk.CheckButton ();
			this.chkNaNChecks.TooltipMarkup = "Generates native code that checks whether computed values are NaN, leading to an automatic debugger break.";
			this.chkNaNChecks.CanFocus = true;
			this.chkNaNChecks.Name = "chkNaNChecks";
			this.chkNaNChecks.Label = global::Mono.Unix.Catalog.GetString ("NaN-only checks");
			this.chkNaNChecks.DrawIndicator = true;
			this.chkNaNChecks.UseUnderline = true;
			this.tableCompilerProperties.Add (this.chkNaNChecks);
			global::Gtk.Table.TableChild w10 = ((global::Gtk.Table.TableChild)(this.tableCompilerProperties [this.chkNaNChecks]));
			// Rows 1–2, columns 1–2 put it below the NaN-or-inf box in column 1.
			w10.TopAttach = ((uint)(1));
			w10.BottomAttach = ((uint)(2));
			w10.LeftAttach = ((uint)(1));
			w10.RightAttach = ((uint)(2));
			w10.XOptions = ((global::Gtk.AttachOptions)(4));
			w10.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child tableCompilerProperties.Gtk.Table+TableChild
			this.chkNanOrInfChecks = new global::Gtk.CheckButton ();
			this.chkNanOrInfChecks.TooltipMarkup = "Generates native code that checks whether computed values are NaN or inf, leading to an automatic debugger break.";
			this.chkNanOrInfChecks.CanFocus = true;
			this.chkNanOrInfChecks.Name = "chkNanOrInfChecks";
			// The underscore before N makes Alt+N the mnemonic. The underscore itself is not
			// drawn, so the visible text is "NaN or inf checks".
			this.chkNanOrInfChecks.Label = global::Mono.Unix.Catalog.GetString ("_NaN or inf checks");
			this.chkNanOrInfChecks.Active = true;
			this.chkNanOrInfChecks.DrawIndicator = true;
			this.chkNanOrInfChecks.UseUnderline = true;
			this.tableCompilerProperties.Add (this.chkNanOrInfChecks);
			global::Gtk.Table.TableChild w11 = ((global::Gtk.Table.TableChild)(this.tableCompilerProperties [this.chkNanOrInfChecks]));
			// No row is set, so the child stays in row 0, now in column 1.
			w11.LeftAttach = ((uint)(1));
			w11.RightAttach = ((uint)(2));
			w11.XOptions = ((global::Gtk.AttachOptions)(4));
			w11.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child tableCompilerProperties.Gtk.Table+TableChild
			this.chkOutOfBoundsChecks = new global::Gtk.CheckButton ();
			this.chkOutOfBoundsChecks.TooltipMarkup = "Generates native code that performs out of bounds checking. This is useful when the modifier 'unchecked is used. Slightly reduces the performance, but allows to anticipate potential errors in the code.";
			this.chkOutOfBoundsChecks.CanFocus = true;
			this.chkOutOfBoundsChecks.Name = "chkOutOfBoundsChecks";
			// Mnemonic Alt+O. No attach values change below, so it stays in the default cell, row
			// 0, column 0.
			this.chkOutOfBoundsChecks.Label = global::Mono.Unix.Catalog.GetString ("_Out of bounds checks");
			this.chkOutOfBoundsChecks.Active = true;
			this.chkOutOfBoundsChecks.DrawIndicator = true;
			this.chkOutOfBoundsChecks.UseUnderline = true;
			this.tableCompilerProperties.Add (this.chkOutOfBoundsChecks);
			global::Gtk.Table.TableChild w12 = ((global::Gtk.Table.TableChild)(this.tableCompilerProperties [this.chkOutOfBoundsChecks]));
			w12.XOptions = ((global::Gtk.AttachOptions)(4));
			w12.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child tableCompilerProperties.Gtk.Table+TableChild
			this.chkTuningSuggestions = new global::Gtk.CheckButton ();
			this.chkTuningSuggestions.TooltipMarkup = "Generates native code that performs out of bounds checking. This is useful when the modifier 'unchecked is used. Slightly reduces the performance, but allows to anticipate potential errors in the code.";
			this.chkTuningSuggestions.CanFocus = true;
			this.chkTuningSuggestions.Name = "chkTuningSuggestions";
			// Mnemonic Alt+T. Rows 1–2 with the default column put it in row 1, column 0, under
			// the out-of-bounds box.
			this.chkTuningSuggestions.Label = global::Mono.Unix.Catalog.GetString ("_Tuning suggestions");
			this.chkTuningSuggestions.Active = true;
			this.chkTuningSuggestions.DrawIndicator = true;
			this.chkTuningSuggestions.UseUnderline = true;
			this.tableCompilerProperties.Add (this.chkTuningSuggestions);
			global::Gtk.Table.TableChild w13 = ((global::Gtk.Table.TableChild)(this.tableCompilerProperties [this.chkTuningSuggestions]));
			w13.TopAttach = ((uint)(1));
			w13.BottomAttach = ((uint)(2));
			w13.XOptions = ((global::Gtk.AttachOptions)(4));
			w13.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child tableCompilerProperties.Gtk.Table+TableChild
			this.cmdLambdaExpressionInlining = Gtk.ComboBox.NewText ();
			this.cmdLambdaExpressionInlining.AppendText (global::Mono.Unix.Catalog.GetString ("Never"));
			this.cmdLambdaExpressionInlining.AppendText (global::Mono.Unix.Catalog.GetString ("Only suitable"));
			this.cmdLambdaExpressionInlining.TooltipMarkup = "Determines how the compiler inlines lambda expressions (this may lead to an improved performance in many cases, but also larger binaries).";
			this.cmdLambdaExpressionInlining.Name = "cmdLambdaExpressionInlining";
			// Starts on index 0, "Never".
			this.cmdLambdaExpressionInlining.Active = 0;
			this.tableCompilerProperties.Add (this.cmdLambdaExpressionInlining);
			global::Gtk.Table.TableChild w14 = ((global::Gtk.Table.TableChild)(this.tableCompilerProperties [this.cmdLambdaExpressionInlining]));
			// Row 4, column 1, to the right of label10.
			w14.TopAttach = ((uint)(4));
			w14.BottomAttach = ((uint)(5));
			w14.LeftAttach = ((uint)(1));
			w14.RightAttach = ((uint)(2));
			w14.XOptions = ((global::Gtk.AttachOptions)(4));
			w14.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child tableCompilerProperties.Gtk.Table+TableChild
			this.cmdReductionSafety = Gtk.ComboBox.NewText ();
			this.cmdReductionSafety.AppendText (global::Mono.Unix.Catalog.GetString ("None"));
			this.cmdReductionSafety.AppendText (global::Mono.Unix.Catalog.GetString ("Safe"));
			this.cmdReductionSafety.AppendText (global::Mono.Unix.Catalog.GetString ("Strict"));
			// The \n escapes become real line breaks in the tooltip. The leading '*' characters
			// are plain text, not markup.
			this.cmdReductionSafety.TooltipMarkup = "Sets the safety level for applying reductions (reduction keyword). \n* None: in case of potential conflicts nothing is done\n* Safe:  reduction conflicts cause a warning message\n* Strict: reduction conflicts cause a compilation error";
			this.cmdReductionSafety.Name = "cmdReductionSafety";
			// Starts at index 0, "None".
			this.cmdReductionSafety.Active = 0;
			this.tableCompilerProperties.Add (this.cmdReductionSafety);
			global::Gtk.Table.TableChild w15 = ((global::Gtk.Table.TableChild)(this.tableCompilerProperties [this.cmdReductionSafety]));
			// Row 3, column 1, beside the "Reduction safety level" caption label3.
			w15.TopAttach = ((uint)(3));
			w15.BottomAttach = ((uint)(4));
			w15.LeftAttach = ((uint)(1));
			w15.RightAttach = ((uint)(2));
			w15.XOptions = ((global::Gtk.AttachOptions)(4));
			w15.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child tableCompilerProperties.Gtk.Table+TableChild
			this.cmdUseFunctionPointers = Gtk.ComboBox.NewText ();
			this.cmdUseFunctionPointers.AppendText (global::Mono.Unix.Catalog.GetString ("Always"));
			this.cmdUseFunctionPointers.AppendText (global::Mono.Unix.Catalog.GetString ("Smartly avoid"));
			this.cmdUseFunctionPointers.AppendText (global::Mono.Unix.Catalog.GetString ("Generate error"));
			this.cmdUseFunctionPointers.TooltipMarkup = "Determines whether the generated native code contains function pointers. When targetting OpenCL, this should be set to <i>Smartly avoid</i> or <i>Generate error</i>, because OpenCL currently does not support function pointers.";
			this.cmdUseFunctionPointers.Name = "cmdUseFunctionPointers";
			// Starts at index 0, "Always".
			this.cmdUseFunctionPointers.Active = 0;
			this.tableCompilerProperties.Add (this.cmdUseFunctionPointers);
			global::Gtk.Table.TableChild w16 = ((global::Gtk.Table.TableChild)(this.tableCompilerProperties [this.cmdUseFunctionPointers]));
			// Row 5, the last row of this 6-row table, column 1.
			w16.TopAttach = ((uint)(5));
			w16.BottomAttach = ((uint)(6));
			w16.LeftAttach = ((uint)(1));
			w16.RightAttach = ((uint)(2));
			w16.XOptions = ((global::Gtk.AttachOptions)(4));
			w16.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child tableCompilerProperties.Gtk.Table+TableChild
			this.label10 = new global::Gtk.Label ();
			this.label10.Name = "label10";
			this.label10.Xalign = 0F;
			this.label10.LabelProp = global::Mono.Unix.Catalog.GetString ("Lambda expression inlining:");
			// UseUnderline has no effect here because the text contains no underscore.
			this.label10.UseUnderline = true;
			this.tableCompilerProperties.Add (this.label10);
			global::Gtk.Table.TableChild w17 = ((global::Gtk.Table.TableChild)(this.tableCompilerProperties [this.label10]));
			w17.TopAttach = ((uint)(4));
			w17.BottomAttach = ((uint)(5));
			w17.XOptions = ((global::Gtk.AttachOptions)(4));
			w17.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child tableCompilerProperties.Gtk.Table+TableChild
			this.label11 = new global::Gtk.Label ();
			this.label11.Name = "label11";
			this.label11.Xalign = 0F;
			// The caption for the function-pointer combo in row 5.
			this.label11.LabelProp = global::Mono.Unix.Catalog.GetString ("Enable function pointers in generated code:");
			this.label11.UseUnderline = true;
			this.tableCompilerProperties.Add (this.label11);
			global::Gtk.Table.TableChild w18 = ((global::Gtk.Table.TableChild)(this.tableCompilerProperties [this.label11]));
			w18.TopAttach = ((uint)(5));
			w18.BottomAttach = ((uint)(6));
			w18.XOptions = ((global::Gtk.AttachOptions)(4));
			w18.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child tableCompilerProperties.Gtk.Table+TableChild
			this.label3 = new global::Gtk.Label ();
			this.label3.Name = "label3";
			this.label3.Xalign = 0F;
			// "_safety" makes s the mnemonic character, and the underscore is not shown. No
			// MnemonicWidget is assigned to this label in Build.
			this.label3.LabelProp = global::Mono.Unix.Catalog.GetString ("Reduction _safety level:");
			this.label3.UseUnderline = true;
			this.tableCompilerProperties.Add (this.label3);
			global::Gtk.Table.TableChild w19 = ((global::Gtk.Table.TableChild)(this.tableCompilerProperties [this.label3]));
			w19.TopAttach = ((uint)(3));
			w19.BottomAttach = ((uint)(4));
			w19.XOptions = ((global::Gtk.AttachOptions)(4));
			w19.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child tableCompilerProperties.Gtk.Table+TableChild
			this.label37 = new global::Gtk.Label ();
			this.label37.Name = "label37";
			this.label37.Xalign = 0F;
			// The caption for the spin button in row 2.
			this.label37.LabelProp = global::Mono.Unix.Catalog.GetString ("Minimum expression depth for auto kernel generator:");
			this.label37.UseUnderline = true;
			this.tableCompilerProperties.Add (this.label37);
			global::Gtk.Table.TableChild w20 = ((global::Gtk.Table.TableChild)(this.tableCompilerProperties [this.label37]));
			w20.TopAttach = ((uint)(2));
			w20.BottomAttach = ((uint)(3));
			w20.XOptions = ((global::Gtk.AttachOptions)(4));
			w20.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child tableCompilerProperties.Gtk.Table+TableChild
			this.spAutoKernelGeneratorThreshold = new global::Gtk.SpinButton (1, 20, 1);
			// The braces and escaped quotes are plain text for the markup parser; only '<' and '&'
			// would need escaping.
			this.spAutoKernelGeneratorThreshold.TooltipMarkup = "Sets the minimum expression depth for the automatic kernel generator. The lower the depth, the more kernels will be generated automatically (instead of reverting to runtime calls). The value is the default value for {!function_transform enable=\"kernel_generator\"; threshold=VAL}.\n";
			this.spAutoKernelGeneratorThreshold.CanFocus = true;
			this.spAutoKernelGeneratorThreshold.Name = "spAutoKernelGeneratorThreshold";
			// PageIncrement 10 makes Page Up jump ten steps. From 1 it reaches 11; from 15 it
			// would give 25, which is clamped to the maximum of 20.
			this.spAutoKernelGeneratorThreshold.Adjustment.PageIncrement = 10;
			this.spAutoKernelGeneratorThreshold.ClimbRate = 1;
			// Numeric true rejects non-digit characters typed into the entry.
			this.spAutoKernelGeneratorThreshold.Numeric = true;
			// Starts at the lower bound, 1.
			this.spAutoKernelGeneratorThreshold.Value = 1;
			this.tableCompilerProperties.Add (this.spAutoKernelGeneratorThreshold);
			global::Gtk.Table.TableChild w21 = ((global::Gtk.Table.TableChild)(this.tableCompilerProperties [this.spAutoKernelGeneratorThreshold]));
			w21.TopAttach = ((uint)(2));
			w21.BottomAttach = ((uint)(3));
			w21.LeftAttach = ((uint)(1));
			w21.RightAttach = ((uint)(2));
			w21.XOptions = ((global::Gtk.AttachOptions)(4));
			w21.YOptions = ((global::Gtk.AttachOptions)(4));
			// The compiler-properties table becomes the single child of the second expander.
			this.expander2.Add (this.tableCompilerProperties);
			this.GtkLabel12 = new global::Gtk.Label ();
			this.GtkLabel12.Name = "GtkLabel12";
			this.GtkLabel12.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>Compilation</b>");
			this.GtkLabel12.UseMarkup = true;
			this.GtkLabel12.UseUnderline = true;
			this.expander2.LabelWidget = this.GtkLabel12;
			this.vbox2.Add (this.expander2);
			global::Gtk.Box.BoxChild w23 = ((global::Gtk.Box.BoxChild)(this.vbox2 [this.expander2]));
			// Position 1 puts the compilation section under the general section. Expand and Fill
			// false again keep it at its natural height.
			w23.Position = 1;
			w23.Expand = false;
			w23.Fill = false;
			// Container child vbox2.Gtk.Box+BoxChild
			this.expander3 = new global::Gtk.Expander (null);
			// Set on the expander itself, so the tooltip appears anywhere over the module search
			// path section, including the list and its buttons.
			this.expander3.TooltipMarkup = "The module search path specifies the directories in which Quasar looks for .q files when importing modules (import keyword).";
			this.expander3.CanFocus = true;
			this.expander3.Name = "expander3";
			this.expander3.Expanded = true;
			this.expander3.Spacing = 5;
			this.expander3.BorderWidth = ((uint)(5));
			// Container child expander3.Gtk.Container+ContainerChild
			this.hbox3 = new global::Gtk.HBox ();
			this.hbox3.Name = "hbox3";
			this.hbox3.Spacing = 6;
			// Container child hbox3.Gtk.Box+BoxChild
			this.GtkScrolledWindow = new global::Gtk.ScrolledWindow ();
			this.GtkScrolledWindow.Name = "GtkScrolledWindow";
			// The value 1 of Gtk.ShadowType is In, which draws a sunken frame around the list.
			this.GtkScrolledWindow.ShadowType = ((global::Gtk.ShadowType)(1));
			// Container child GtkScrolledWindow.Gtk.Container+ContainerChild
			this.nvModuleSearchPath = new global::Gtk.NodeView ();
			this.nvModuleSearchPath.CanFocus = true;
			this.nvModuleSearchPath.Name = "nvModuleSearchPath";
			// The NodeView goes inside the ScrolledWindow so that a long list scrolls rather than
			// growing the dialog.
			this.GtkScrolledWindow.Add (this.nvModuleSearchPath);
			this.hbox3.Add (this.GtkScrolledWindow);
			// Only Position is set. Expand and Fill keep the true defaults from Add, so the list
			// takes all the width the button column leaves.
			global::Gtk.Box.BoxChild w25 = ((global::Gtk.Box.BoxChild)(this.hbox3 [this.GtkScrolledWindow]));
			w25.Position = 0;
			// Container child hbox3.Gtk.Box+BoxChild
			this.vbox3 = new global::Gtk.VBox ();
			this.vbox3.Name = "vbox3";
			this.vbox3.Spacing = 6;
			// Container child vbox3.Gtk.Box+BoxChild
			this.btAddModule = new global::Gtk.Button ();
			this.btAddModule.TooltipMarkup = "Adds a directory to the module search path";
			this.btAddModule.CanFocus = true;
			this.btAddModule.Name = "btAddModule";
			this.btAddModule.UseUnderline = true;
			// "_Add..." makes Alt+A the mnemonic. The next button's label also starts with "_Add",
			// so both share A. When GTK finds several widgets with one mnemonic, pressing it moves
			// focus between them instead of activating one.
			this.btAddModule.Label = global::Mono.Unix.Catalog.GetString ("_Add...");
			this.vbox3.Add (this.btAddModule);
			global::Gtk.Box.BoxChild w26 = ((global::Gtk.Box.BoxChild)(this.vbox3 [this.btAddModule]));
			w26.Position = 0;
			w26.Expand = false;
			w26.Fill = false;
			// Container child vbox3.Gtk.Box+BoxChild
			this.btAddModuleInclSubdirs = new global::Gtk.Button ();
			this.btAddModuleInclSubdirs.TooltipMarkup = "Adds a directory to the module search path, including all of its subdirectories";
			this.btAddModuleInclSubdirs.CanFocus = true;
			this.btAddModuleInclSubdirs.Name = "btAddModuleInclSubdirs";
			this.btAddModuleInclSubdirs.UseUnderline = true;
			// The second button with mnemonic A. Its tooltip says it adds a directory together
			// with all of its subdirectories.
			this.btAddModuleInclSubdirs.Label = global::Mono.Unix.Catalog.GetString ("_Add incl. subdirectories...");
			this.vbox3.Add (this.btAddModuleInclSubdirs);
			global::Gtk.Box.BoxChild w27 = ((global::Gtk.Box.BoxChild)(this.vbox3 [this.btAddModuleInclSubdirs]));
			w27.Position = 1;
			w27.Expand = false;
			w27.Fill = false;
			// Container child vbox3.Gtk.Box+BoxChild
			this.btRemoveModule = new global::Gtk.Button ();
			this.btRemoveModule.TooltipMarkup = "Removes the selected file from the module search path";
			this.btRemoveModule.CanFocus = true;
			this.btRemoveModule.Name = "btRemoveModule";
			this.btRemoveModule.UseUnderline = true;
			// Mnemonic Alt+R.
			this.btRemoveModule.Label = global::Mono.Unix.Catalog.GetString ("_Remove");
			this.vbox3.Add (this.btRemoveModule);
			global::Gtk.Box.BoxChild w28 = ((global::Gtk.Box.BoxChild)(this.vbox3 [this.btRemoveModule]));
			w28.Position = 2;
			w28.Expand = false;
			w28.Fill = false;
			// Container child vbox3.Gtk.Box+BoxChild
			this.btModuleOneUp = new global::Gtk.Button ();
			// The Up and Down buttons have no tooltip. Their mnemonics are U and D.
			this.btModuleOneUp.CanFocus = true;
			this.btModuleOneUp.Name = "btModuleOneUp";
			this.btModuleOneUp.UseUnderline = true;
			this.btModuleOneUp.Label = global::Mono.Unix.Catalog.GetString ("_Up");
			this.vbox3.Add (this.btModuleOneUp);
			global::Gtk.Box.BoxChild w29 = ((global::Gtk.Box.BoxChild)(this.vbox3 [this.btModuleOneUp]));
			w29.Position = 3;
			w29.Expand = false;
			w29.Fill = false;
			// Container child vbox3.Gtk.Box+BoxChild
			this.btModuleOneDown = new global::Gtk.Button ();
			this.btModuleOneDown.CanFocus = true;
			this.btModuleOneDown.Name = "btModuleOneDown";
			this.btModuleOneDown.UseUnderline = true;
			this.btModuleOneDown.Label = global::Mono.Unix.Catalog.GetString ("_Down");
			this.vbox3.Add (this.btModuleOneDown);
			global::Gtk.Box.BoxChild w30 = ((global::Gtk.Box.BoxChild)(this.vbox3 [this.btModuleOneDown]));
			w30.Position = 4;
			w30.Expand = false;
			w30.Fill = false;
			// Position 1 puts the button column to the right of the list. Expand and Fill false
			// keep it as wide as its widest button.
			this.hbox3.Add (this.vbox3);
			global::Gtk.Box.BoxChild w31 = ((global::Gtk.Box.BoxChild)(this.hbox3 [this.vbox3]));
			w31.Position = 1;
			w31.Expand = false;
			w31.Fill = false;
			// The list-and-buttons row becomes the expander's single child.
			this.expander3.Add (this.hbox3);
			this.GtkLabel16 = new global::Gtk.Label ();
			this.GtkLabel16.Name = "GtkLabel16";
			this.GtkLabel16.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>Module search path</b>");
			this.GtkLabel16.UseMarkup = true;
			this.GtkLabel16.UseUnderline = true;
			this.expander3.LabelWidget = this.GtkLabel16;
			// Position 2, the last of the three front-end sections.
			this.vbox2.Add (this.expander3);
			global::Gtk.Box.BoxChild w33 = ((global::Gtk.Box.BoxChild)(this.vbox2 [this.expander3]));
			w33.Position = 2;
			w33.Expand = false;
			w33.Fill = false;
			// The first page added to the notebook, so it gets page index 0. No NotebookChild
			// position is set for it, unlike the later pages.
			this.notebook.Add (this.vbox2);
			this.label1 = new global::Gtk.Label ();
			this.label1.Name = "label1";
			this.label1.LabelProp = global::Mono.Unix.Catalog.GetString ("Compiler front-end");
			// Replaces the default tab caption with label1's translated text.
			this.notebook.SetTabLabel (this.vbox2, this.label1);
			// ShowAll makes the tab label visible at once, independently of the final ShowAll on
			// the dialog content.
			this.label1.ShowAll ();
			// Container child notebook.Gtk.Notebook+NotebookChild
			this.vbox6 = new global::Gtk.VBox ();
			this.vbox6.Name = "vbox6";
			this.vbox6.Spacing = 6;
			this.vbox6.BorderWidth = ((uint)(2));
			// Container child vbox6.Gtk.Box+BoxChild
			this.expander6 = new global::Gtk.Expander (null);
			this.expander6.CanFocus = true;
			this.expander6.Name = "expander6";
			this.expander6.Expanded = true;
			this.expander6.Spacing = 5;
			this.expander6.BorderWidth = ((uint)(5));
			// Container child expander6.Gtk.Container+ContainerChild
			this.table1 = new global::Gtk.Table (((uint)(3)), ((uint)(2)), false);
			this.table1.Name = "table1";
			this.table1.RowSpacing = ((uint)(6));
			this.table1.ColumnSpacing = ((uint)(18));
			this.table1.BorderWidth = ((uint)(5));
			// Container child table1.Gtk.Table+TableChild
			this.cmbCPUBackends = Gtk.ComboBox.NewText ();
			this.cmbCPUBackends.Name = "cmbCPUBackends";
			this.table1.Add (this.cmbCPUBackends);
			global::Gtk.Table.TableChild w34 = ((global::Gtk.Table.TableChild)(this.table1 [this.cmbCPUBackends]));
			// Column 1, row 0, to the right of the "x86/x64:" caption.
			w34.LeftAttach = ((uint)(1));
			w34.RightAttach = ((uint)(2));
			w34.XOptions = ((global::Gtk.AttachOptions)(4));
			w34.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table1.Gtk.Table+TableChild
			this.cmbCUDABackends = Gtk.ComboBox.NewText ();
			this.cmbCUDABackends.Name = "cmbCUDABackends";
			this.table1.Add (this.cmbCUDABackends);
			global::Gtk.Table.TableChild w35 = ((global::Gtk.Table.TableChild)(this.table1 [this.cmbCUDABackends]));
			// Row 1, column 1.
			w35.TopAttach = ((uint)(1));
			w35.BottomAttach = ((uint)(2));
			w35.LeftAttach = ((uint)(1));
			w35.RightAttach = ((uint)(2));
			w35.XOptions = ((global::Gtk.AttachOptions)(4));
			w35.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table1.Gtk.Table+TableChild
			this.cmbOpenCLBackends = Gtk.ComboBox.NewText ();
			this.cmbOpenCLBackends.Name = "cmbOpenCLBackends";
			this.table1.Add (this.cmbOpenCLBackends);
			global::Gtk.Table.TableChild w36 = ((global::Gtk.Table.TableChild)(this.table1 [this.cmbOpenCLBackends]));
			// Row 2, column 1.
			w36.TopAttach = ((uint)(2));
			w36.BottomAttach = ((uint)(3));
			w36.LeftAttach = ((uint)(1));
			w36.RightAttach = ((uint)(2));
			w36.XOptions = ((global::Gtk.AttachOptions)(4));
			w36.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table1.Gtk.Table+TableChild
			this.label15 = new global::Gtk.Label ();
			// The tooltip is set on the caption, not on the combo, so it appears only when
			// hovering over the caption text.
			this.label15.TooltipMarkup = "Specifies the compiler to use for x86/x64 code generation";
			this.label15.Name = "label15";
			// Xalign 1 right-aligns the caption so its colon sits next to the combo. Every caption
			// on this page does the same.
			this.label15.Xalign = 1F;
			this.label15.LabelProp = global::Mono.Unix.Catalog.GetString ("x86/x64:");
			this.table1.Add (this.label15);
			global::Gtk.Table.TableChild w37 = ((global::Gtk.Table.TableChild)(this.table1 [this.label15]));
			w37.XOptions = ((global::Gtk.AttachOptions)(4));
			w37.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table1.Gtk.Table+TableChild
			this.label16 = new global::Gtk.Label ();
			// Caption for row 1, with the tooltip again on the label.
			this.label16.TooltipMarkup = "Specifies the compiler to use for CUDA. Note that Quasar comes with its own built-in LLVM compiler.";
			this.label16.Name = "label16";
			this.label16.Xalign = 1F;
			this.label16.LabelProp = global::Mono.Unix.Catalog.GetString ("CUDA:");
			this.table1.Add (this.label16);
			global::Gtk.Table.TableChild w38 = ((global::Gtk.Table.TableChild)(this.table1 [this.label16]));
			w38.TopAttach = ((uint)(1));
			w38.BottomAttach = ((uint)(2));
			w38.XOptions = ((global::Gtk.AttachOptions)(4));
			w38.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table1.Gtk.Table+TableChild
			this.label17 = new global::Gtk.Label ();
			// Caption for row 2, the OpenCL combo.
			this.label17.TooltipMarkup = "The compiler to use for compiling OpenCL code";
			this.label17.Name = "label17";
			this.label17.Xalign = 1F;
			this.label17.LabelProp = global::Mono.Unix.Catalog.GetString ("OpenCL:");
			this.table1.Add (this.label17);
			global::Gtk.Table.TableChild w39 = ((global::Gtk.Table.TableChild)(this.table1 [this.label17]));
			w39.TopAttach = ((uint)(2));
			w39.BottomAttach = ((uint)(3));
			w39.XOptions = ((global::Gtk.AttachOptions)(4));
			w39.YOptions = ((global::Gtk.AttachOptions)(4));
			// The selection table becomes the single child of the first back-end expander.
			this.expander6.Add (this.table1);
			this.GtkLabel17 = new global::Gtk.Label ();
			this.GtkLabel17.Name = "GtkLabel17";
			// Bold heading through markup, as for all section headers.
			this.GtkLabel17.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>Back-end compiler selection</b>");
			this.GtkLabel17.UseMarkup = true;
			this.GtkLabel17.UseUnderline = true;
			this.expander6.LabelWidget = this.GtkLabel17;
			this.vbox6.Add (this.expander6);
			global::Gtk.Box.BoxChild w41 = ((global::Gtk.Box.BoxChild)(this.vbox6 [this.expander6]));
			// Position 0 with Expand and Fill false, like the front-end sections.
			w41.Position = 0;
			w41.Expand = false;
			w41.Fill = false;
			// Container child vbox6.Gtk.Box+BoxChild
			this.expander8 = new global::Gtk.Expander (null);
			// This expander sets no Spacing or BorderWidth, unlike the compiler-selection
			// expander. Its table carries a 5-pixel border instead.
			this.expander8.CanFocus = true;
			this.expander8.Name = "expander8";
			this.expander8.Expanded = true;
			// Container child expander8.Gtk.Container+ContainerChild
			this.table5 = new global::Gtk.Table (((uint)(4)), ((uint)(2)), false);
			this.table5.Name = "table5";
			this.table5.RowSpacing = ((uint)(6));
			this.table5.ColumnSpacing = ((uint)(18));
			this.table5.BorderWidth = ((uint)(5));
			// Container child table5.Gtk.Table+TableChild
			this.cmbCPUFloatingPointModel = Gtk.ComboBox.NewText ();
			this.cmbCPUFloatingPointModel.Name = "cmbCPUFloatingPointModel";
			this.table5.Add (this.cmbCPUFloatingPointModel);
			global::Gtk.Table.TableChild w42 = ((global::Gtk.Table.TableChild)(this.table5 [this.cmbCPUFloatingPointModel]));
			w42.LeftAttach = ((uint)(1));
			w42.RightAttach = ((uint)(2));
			w42.XOptions = ((global::Gtk.AttachOptions)(4));
			w42.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table5.Gtk.Table+TableChild
			this.cmbCPUOptimizationMode = Gtk.ComboBox.NewText ();
			this.cmbCPUOptimizationMode.Name = "cmbCPUOptimizationMode";
			this.table5.Add (this.cmbCPUOptimizationMode);
			global::Gtk.Table.TableChild w43 = ((global::Gtk.Table.TableChild)(this.table5 [this.cmbCPUOptimizationMode]));
			// Row 1, column 1, beside the "Optimization level:" caption.
			w43.TopAttach = ((uint)(1));
			w43.BottomAttach = ((uint)(2));
			w43.LeftAttach = ((uint)(1));
			w43.RightAttach = ((uint)(2));
			w43.XOptions = ((global::Gtk.AttachOptions)(4));
			w43.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table5.Gtk.Table+TableChild
			this.cmbCPUTargetArchitecture = Gtk.ComboBox.NewText ();
			this.cmbCPUTargetArchitecture.Name = "cmbCPUTargetArchitecture";
			this.table5.Add (this.cmbCPUTargetArchitecture);
			global::Gtk.Table.TableChild w44 = ((global::Gtk.Table.TableChild)(this.table5 [this.cmbCPUTargetArchitecture]));
			// Row 2, column 1, beside "Target architecture:".
			w44.TopAttach = ((uint)(2));
			w44.BottomAttach = ((uint)(3));
			w44.LeftAttach = ((uint)(1));
			w44.RightAttach = ((uint)(2));
			w44.XOptions = ((global::Gtk.AttachOptions)(4));
			w44.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table5.Gtk.Table+TableChild
			this.hbox6 = new global::Gtk.HBox ();
			this.hbox6.Name = "hbox6";
			this.hbox6.Spacing = 6;
			// Container child hbox6.Gtk.Box+BoxChild
			this.rbVectorExtNone = new global::Gtk.RadioButton (global::Mono.Unix.Catalog.GetString ("None"));
			this.rbVectorExtNone.TooltipMarkup = "Disables any vector extensions";
			this.rbVectorExtNone.CanFocus = true;
			this.rbVectorExtNone.Name = "rbVectorExtNone";
			// Active true makes "None" the selected choice when the dialog opens.
			this.rbVectorExtNone.Active = true;
			this.rbVectorExtNone.DrawIndicator = true;
			this.rbVectorExtNone.UseUnderline = true;
			// An SList built from IntPtr.Zero is an empty list. Assigning it as the group keeps
			// this button alone in a fresh group, which the other six then join.
			this.rbVectorExtNone.Group = new global::GLib.SList (global::System.IntPtr.Zero);
			this.hbox6.Add (this.rbVectorExtNone);
			global::Gtk.Box.BoxChild w45 = ((global::Gtk.Box.BoxChild)(this.hbox6 [this.rbVectorExtNone]));
			// Only Position is set. The default expand and fill stay on, so the seven buttons
			// share any spare width in the row equally.
			w45.Position = 0;
			// Container child hbox6.Gtk.Box+BoxChild
			this.rbVectorExtSSE = new global::Gtk.RadioButton (global::Mono.Unix.Catalog.GetString ("SSE"));
			this.rbVectorExtSSE.TooltipMarkup = "Enables Streaming SIMD Extension (SSE) instructions";
			this.rbVectorExtSSE.CanFocus = true;
			this.rbVectorExtSSE.Name = "rbVectorExtSSE";
			this.rbVectorExtSSE.DrawIndicator = true;
			this.rbVectorExtSSE.UseUnderline = true;
			// Reads rbVectorExtNone.Group each time. After each join the list also contains the
			// new member, so all seven buttons end up in one group. Selecting any of them turns
			// the others off.
			this.rbVectorExtSSE.Group = this.rbVectorExtNone.Group;
			this.hbox6.Add (this.rbVectorExtSSE);
			global::Gtk.Box.BoxChild w46 = ((global::Gtk.Box.BoxChild)(this.hbox6 [this.rbVectorExtSSE]));
			w46.Position = 1;
			// Container child hbox6.Gtk.Box+BoxChild
			this.rbVectorExtSSE2 = new global::Gtk.RadioButton (global::Mono.Unix.Catalog.GetString ("SSE2"));
			this.rbVectorExtSSE2.TooltipMarkup = "Enables Streaming SIMD Extension v2 (SSE2) instructions";
			this.rbVectorExtSSE2.CanFocus = true;
			this.rbVectorExtSSE2.Name = "rbVectorExtSSE2";
			this.rbVectorExtSSE2.DrawIndicator = true;
			this.rbVectorExtSSE2.UseUnderline = true;
			this.rbVectorExtSSE2.Group = this.rbVectorExtNone.Group;
			this.hbox6.Add (this.rbVectorExtSSE2);
			global::Gtk.Box.BoxChild w47 = ((global::Gtk.Box.BoxChild)(this.hbox6 [this.rbVectorExtSSE2]));
			w47.Position = 2;
			// Container child hbox6.Gtk.Box+BoxChild
			this.rbVectorExtSSE3 = new global::Gtk.RadioButton (global::Mono.Unix.Catalog.GetString ("SSE3"));
			// "SSE3" enables both SSE3 and SSSE3, according to its tooltip.
			this.rbVectorExtSSE3.TooltipMarkup = "Enables SSE3 and SSSE3 instructions";
			this.rbVectorExtSSE3.CanFocus = true;
			this.rbVectorExtSSE3.Name = "rbVectorExtSSE3";
			this.rbVectorExtSSE3.DrawIndicator = true;
			this.rbVectorExtSSE3.UseUnderline = true;
			this.rbVectorExtSSE3.Group = this.rbVectorExtNone.Group;
			this.hbox6.Add (this.rbVectorExtSSE3);
			global::Gtk.Box.BoxChild w48 = ((global::Gtk.Box.BoxChild)(this.hbox6 [this.rbVectorExtSSE3]));
			w48.Position = 3;
			// Container child hbox6.Gtk.Box+BoxChild
			this.rbVectorExtSSE4 = new global::Gtk.RadioButton (global::Mono.Unix.Catalog.GetString ("SSE4"));
			// "SSE4" covers SSE4.1 and SSE4.2, according to its tooltip.
			this.rbVectorExtSSE4.TooltipMarkup = "Enables SSE4.1 and SSE4.2 instructions";
			this.rbVectorExtSSE4.CanFocus = true;
			this.rbVectorExtSSE4.Name = "rbVectorExtSSE4";
			this.rbVectorExtSSE4.DrawIndicator = true;
			this.rbVectorExtSSE4.UseUnderline = true;
			this.rbVectorExtSSE4.Group = this.rbVectorExtNone.Group;
			this.hbox6.Add (this.rbVectorExtSSE4);
			global::Gtk.Box.BoxChild w49 = ((global::Gtk.Box.BoxChild)(this.hbox6 [this.rbVectorExtSSE4]));
			w49.Position = 4;
			// Container child hbox6.Gtk.Box+BoxChild
			this.rbVectorExtAVX = new global::Gtk.RadioButton (global::Mono.Unix.Catalog.GetString ("AVX"));
			this.rbVectorExtAVX.TooltipMarkup = "Enables Advanced Vector Extension (AVX) instructions";
			this.rbVectorExtAVX.CanFocus = true;
			this.rbVectorExtAVX.Name = "rbVectorExtAVX";
			this.rbVectorExtAVX.DrawIndicator = true;
			this.rbVectorExtAVX.UseUnderline = true;
			this.rbVectorExtAVX.Group = this.rbVectorExtNone.Group;
			this.hbox6.Add (this.rbVectorExtAVX);
			global::Gtk.Box.BoxChild w50 = ((global::Gtk.Box.BoxChild)(this.hbox6 [this.rbVectorExtAVX]));
			w50.Position = 5;
			// Container child hbox6.Gtk.Box+BoxChild
			this.rbVectorExtAVX2 = new global::Gtk.RadioButton (global::Mono.Unix.Catalog.GetString ("AVX2"));
			this.rbVectorExtAVX2.TooltipMarkup = "Enables Advanced Vector Extension v2 (AVX) instructions";
			this.rbVectorExtAVX2.CanFocus = true;
			this.rbVectorExtAVX2.Name = "rbVectorExtAVX2";
			this.rbVectorExtAVX2.DrawIndicator = true;
			this.rbVectorExtAVX2.UseUnderline = true;
			this.rbVectorExtAVX2.Group = this.rbVectorExtNone.Group;
			this.hbox6.Add (this.rbVectorExtAVX2);
			global::Gtk.Box.BoxChild w51 = ((global::Gtk.Box.BoxChild)(this.hbox6 [this.rbVectorExtAVX2]));
			w51.Position = 6;
			// Puts the whole radio row into column 1 of row 3, beside the "Vector extensions:"
			// caption.
			this.table5.Add (this.hbox6);
			global::Gtk.Table.TableChild w52 = ((global::Gtk.Table.TableChild)(this.table5 [this.hbox6]));
			w52.TopAttach = ((uint)(3));
			w52.BottomAttach = ((uint)(4));
			w52.LeftAttach = ((uint)(1));
			w52.RightAttach = ((uint)(2));
			w52.XOptions = ((global::Gtk.AttachOptions)(4));
			w52.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table5.Gtk.Table+TableChild
			this.label19 = new global::Gtk.Label ();
			// The \n\n pairs leave blank lines between the three paragraphs of this tooltip, and
			// the <b> tags bold the two option names.
			this.label19.TooltipMarkup = "The target architecture to tune the x86/x64 code for. \n\n<b>Generic</b>: specifies that the code must run on a wide set of available x86/x64 processors.\n\n<b>Native</b>: generates code that is tuned to the current processor.";
			this.label19.Name = "label19";
			this.label19.Xalign = 1F;
			this.label19.LabelProp = global::Mono.Unix.Catalog.GetString ("Target architecture:");
			this.table5.Add (this.label19);
			global::Gtk.Table.TableChild w53 = ((global::Gtk.Table.TableChild)(this.table5 [this.label19]));
			w53.TopAttach = ((uint)(2));
			w53.BottomAttach = ((uint)(3));
			w53.XOptions = ((global::Gtk.AttachOptions)(4));
			w53.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table5.Gtk.Table+TableChild
			this.label20 = new global::Gtk.Label ();
			// The same tooltip pattern is used for the CUDA optimization caption further down.
			this.label20.TooltipMarkup = "The compiler optimization level to use for CPU targets. The higher the setting, the longer the compilation may take.";
			this.label20.Name = "label20";
			this.label20.Xalign = 1F;
			this.label20.LabelProp = global::Mono.Unix.Catalog.GetString ("Optimization level:");
			this.table5.Add (this.label20);
			global::Gtk.Table.TableChild w54 = ((global::Gtk.Table.TableChild)(this.table5 [this.label20]));
			w54.TopAttach = ((uint)(1));
			w54.BottomAttach = ((uint)(2));
			w54.XOptions = ((global::Gtk.AttachOptions)(4));
			w54.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table5.Gtk.Table+TableChild
			this.label21 = new global::Gtk.Label ();
			// Caption for row 0, placed by the default cell from Add.
			this.label21.TooltipMarkup = "The floating point model to be used on CPU targets. Influences the numerical accuracy of the results.";
			this.label21.Name = "label21";
			this.label21.Xalign = 1F;
			this.label21.LabelProp = global::Mono.Unix.Catalog.GetString ("Floating point model:");
			this.table5.Add (this.label21);
			global::Gtk.Table.TableChild w55 = ((global::Gtk.Table.TableChild)(this.table5 [this.label21]));
			w55.XOptions = ((global::Gtk.AttachOptions)(4));
			w55.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table5.Gtk.Table+TableChild
			this.label22 = new global::Gtk.Label ();
			// The "Vector extensions:" caption has no tooltip. Each radio button carries its own.
			this.label22.Name = "label22";
			this.label22.Xalign = 1F;
			this.label22.LabelProp = global::Mono.Unix.Catalog.GetString ("Vector extensions:");
			this.table5.Add (this.label22);
			global::Gtk.Table.TableChild w56 = ((global::Gtk.Table.TableChild)(this.table5 [this.label22]));
			w56.TopAttach = ((uint)(3));
			w56.BottomAttach = ((uint)(4));
			w56.XOptions = ((global::Gtk.AttachOptions)(4));
			w56.YOptions = ((global::Gtk.AttachOptions)(4));
			// Table into the x86/x64 expander.
			this.expander8.Add (this.table5);
			this.GtkLabel29 = new global::Gtk.Label ();
			this.GtkLabel29.Name = "GtkLabel29";
			this.GtkLabel29.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>x86/x64 code generation options</b>");
			this.GtkLabel29.UseMarkup = true;
			this.GtkLabel29.UseUnderline = true;
			this.expander8.LabelWidget = this.GtkLabel29;
			this.vbox6.Add (this.expander8);
			global::Gtk.Box.BoxChild w58 = ((global::Gtk.Box.BoxChild)(this.vbox6 [this.expander8]));
			// Second section of the back-end page.
			w58.Position = 1;
			w58.Expand = false;
			w58.Fill = false;
			// Container child vbox6.Gtk.Box+BoxChild
			this.expander9 = new global::Gtk.Expander (null);
			this.expander9.CanFocus = true;
			this.expander9.Name = "expander9";
			this.expander9.Expanded = true;
			// Container child expander9.Gtk.Container+ContainerChild
			this.table6 = new global::Gtk.Table (((uint)(9)), ((uint)(3)), false);
			this.table6.Name = "table6";
			this.table6.RowSpacing = ((uint)(6));
			this.table6.ColumnSpacing = ((uint)(18));
			this.table6.BorderWidth = ((uint)(5));
			// Container child table6.Gtk.Table+TableChild
			this.cbCUDACooperativeGroups = new global::Gtk.CheckButton ();
			this.cbCUDACooperativeGroups.TooltipMarkup = "Enables CUDA cooperative groups. Note: some features may requie sm_50 (Pascal) or higher.";
			this.cbCUDACooperativeGroups.CanFocus = true;
			this.cbCUDACooperativeGroups.Name = "cbCUDACooperativeGroups";
			// With UseUnderline on, a doubled underscore draws as one literal underscore. "sm__30"
			// therefore shows as "sm_30" and no mnemonic is created.
			this.cbCUDACooperativeGroups.Label = global::Mono.Unix.Catalog.GetString ("Cooperative groups (requires sm__30 or higher)");
			// Cooperative groups start checked. Dynamic parallelism, warp shuffling, TCC and
			// line-number info below all start unchecked.
			this.cbCUDACooperativeGroups.Active = true;
			this.cbCUDACooperativeGroups.DrawIndicator = true;
			this.cbCUDACooperativeGroups.UseUnderline = true;
			this.table6.Add (this.cbCUDACooperativeGroups);
			global::Gtk.Table.TableChild w59 = ((global::Gtk.Table.TableChild)(this.table6 [this.cbCUDACooperativeGroups]));
			// Row 7, column 1, under warp shuffling.
			w59.TopAttach = ((uint)(7));
			w59.BottomAttach = ((uint)(8));
			w59.LeftAttach = ((uint)(1));
			w59.RightAttach = ((uint)(2));
			w59.XOptions = ((global::Gtk.AttachOptions)(4));
			w59.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table6.Gtk.Table+TableChild
			this.cbCUDADynParallelism = new global::Gtk.CheckButton ();
			this.cbCUDADynParallelism.TooltipMarkup = "Enables CUDA dynamic parallelism. Offers hardware support for nested CUDA kernel function calls. Note: requires an NVidia GPU with sm_35, such as the Geforce GTX 980).";
			this.cbCUDADynParallelism.CanFocus = true;
			this.cbCUDADynParallelism.Name = "cbCUDADynParallelism";
			// "sm__35" likewise displays as "sm_35".
			this.cbCUDADynParallelism.Label = global::Mono.Unix.Catalog.GetString ("Dynamic parallelism (requires sm__35 or higher)");
			this.cbCUDADynParallelism.DrawIndicator = true;
			this.cbCUDADynParallelism.UseUnderline = true;
			this.table6.Add (this.cbCUDADynParallelism);
			global::Gtk.Table.TableChild w60 = ((global::Gtk.Table.TableChild)(this.table6 [this.cbCUDADynParallelism]));
			// Row 5, column 1, beside the "Advanced features:" caption. It opens the block of
			// feature switches in rows 5–7.
			w60.TopAttach = ((uint)(5));
			w60.BottomAttach = ((uint)(6));
			w60.LeftAttach = ((uint)(1));
			w60.RightAttach = ((uint)(2));
			w60.XOptions = ((global::Gtk.AttachOptions)(4));
			w60.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table6.Gtk.Table+TableChild
			this.cbCUDAGenerateLineNumberInfo = new global::Gtk.CheckButton ();
			this.cbCUDAGenerateLineNumberInfo.TooltipMarkup = "Line number information is useful for debugging and profiling purposes. When not needed, disable to reduce the size of the generated PTX files.";
			this.cbCUDAGenerateLineNumberInfo.CanFocus = true;
			this.cbCUDAGenerateLineNumberInfo.Name = "cbCUDAGenerateLineNumberInfo";
			this.cbCUDAGenerateLineNumberInfo.Label = global::Mono.Unix.Catalog.GetString ("Generate line number information in PTX");
			this.cbCUDAGenerateLineNumberInfo.DrawIndicator = true;
			this.cbCUDAGenerateLineNumberInfo.UseUnderline = true;
			this.table6.Add (this.cbCUDAGenerateLineNumberInfo);
			global::Gtk.Table.TableChild w61 = ((global::Gtk.Table.TableChild)(this.table6 [this.cbCUDAGenerateLineNumberInfo]));
			// Row 8 is the last row, paired with the "Debugging:" caption.
			w61.TopAttach = ((uint)(8));
			w61.BottomAttach = ((uint)(9));
			w61.LeftAttach = ((uint)(1));
			w61.RightAttach = ((uint)(2));
			w61.XOptions = ((global::Gtk.AttachOptions)(4));
			w61.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table6.Gtk.Table+TableChild
			this.cbCUDATccDriverSupport = new global::Gtk.CheckButton ();
			this.cbCUDATccDriverSupport.TooltipMarkup = "Indicates that the current GPU driver is operating in Tesla Compute Cluster (TCC) mode. This is required for cooperative kernel launch (single- or multi-device) features. Note that TCC mode is not available in Windows for display GPUs.";
			this.cbCUDATccDriverSupport.CanFocus = true;
			this.cbCUDATccDriverSupport.Name = "cbCUDATccDriverSupport";
			this.cbCUDATccDriverSupport.Label = global::Mono.Unix.Catalog.GetString ("TCC Driver support");
			this.cbCUDATccDriverSupport.DrawIndicator = true;
			this.cbCUDATccDriverSupport.UseUnderline = true;
			this.table6.Add (this.cbCUDATccDriverSupport);
			global::Gtk.Table.TableChild w62 = ((global::Gtk.Table.TableChild)(this.table6 [this.cbCUDATccDriverSupport]));
			// Columns 2–3 put this box beside cooperative groups in row 7. It is the only child in
			// column 2.
			w62.TopAttach = ((uint)(7));
			w62.BottomAttach = ((uint)(8));
			w62.LeftAttach = ((uint)(2));
			w62.RightAttach = ((uint)(3));
			// Only YOptions is changed, so XOptions keeps Add's Expand|Fill. Column 2 therefore
			// absorbs any extra width the table receives.
			w62.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table6.Gtk.Table+TableChild
			this.cbCUDAWarpShuffling = new global::Gtk.CheckButton ();
			this.cbCUDAWarpShuffling.TooltipMarkup = "Enables CUDA warp shuffling operations (which avoid use of shared memory). A GPU with sm_30 is required.";
			this.cbCUDAWarpShuffling.CanFocus = true;
			this.cbCUDAWarpShuffling.Name = "cbCUDAWarpShuffling";
			// Again a doubled underscore, displayed as "sm_30".
			this.cbCUDAWarpShuffling.Label = global::Mono.Unix.Catalog.GetString ("Warp shuffling (requires sm__30 or higher)");
			this.cbCUDAWarpShuffling.DrawIndicator = true;
			this.cbCUDAWarpShuffling.UseUnderline = true;
			this.table6.Add (this.cbCUDAWarpShuffling);
			global::Gtk.Table.TableChild w63 = ((global::Gtk.Table.TableChild)(this.table6 [this.cbCUDAWarpShuffling]));
			// Row 6, column 1.
			w63.TopAttach = ((uint)(6));
			w63.BottomAttach = ((uint)(7));
			w63.LeftAttach = ((uint)(1));
			w63.RightAttach = ((uint)(2));
			w63.XOptions = ((global::Gtk.AttachOptions)(4));
			w63.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table6.Gtk.Table+TableChild
			this.cmbCUDAOptimizationMode = Gtk.ComboBox.NewText ();
			// Empty text combo with no active entry; row 2, column 1.
			this.cmbCUDAOptimizationMode.Name = "cmbCUDAOptimizationMode";
			this.table6.Add (this.cmbCUDAOptimizationMode);
			global::Gtk.Table.TableChild w64 = ((global::Gtk.Table.TableChild)(this.table6 [this.cmbCUDAOptimizationMode]));
			w64.TopAttach = ((uint)(2));
			w64.BottomAttach = ((uint)(3));
			w64.LeftAttach = ((uint)(1));
			w64.RightAttach = ((uint)(2));
			w64.XOptions = ((global::Gtk.AttachOptions)(4));
			w64.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table6.Gtk.Table+TableChild
			this.cmbCUDAPTXVersion = Gtk.ComboBox.NewText ();
			// Empty text combo; row 1, column 1, beside "PTX version:".
			this.cmbCUDAPTXVersion.Name = "cmbCUDAPTXVersion";
			this.table6.Add (this.cmbCUDAPTXVersion);
			global::Gtk.Table.TableChild w65 = ((global::Gtk.Table.TableChild)(this.table6 [this.cmbCUDAPTXVersion]));
			w65.TopAttach = ((uint)(1));
			w65.BottomAttach = ((uint)(2));
			w65.LeftAttach = ((uint)(1));
			w65.RightAttach = ((uint)(2));
			w65.XOptions = ((global::Gtk.AttachOptions)(4));
			w65.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table6.Gtk.Table+TableChild
			this.cmbCUDATargetArch = Gtk.ComboBox.NewText ();
			// This combo carries its own tooltip. The "Target architecture:" caption has a
			// separate, longer one.
			this.cmbCUDATargetArch.TooltipMarkup = "The CUDA target architecture (a.k.a. compute capability) to generate PTX code for. The best is to set the target architecture to Default, then the architecture is selected based on the GPUs in your system. Select another setting if you wish to generate code (e.g., Quasar library or executable) that is intended to run on older GPUs.";
			this.cmbCUDATargetArch.Name = "cmbCUDATargetArch";
			this.table6.Add (this.cmbCUDATargetArch);
			global::Gtk.Table.TableChild w66 = ((global::Gtk.Table.TableChild)(this.table6 [this.cmbCUDATargetArch]));
			// No row is set, so it stays in row 0, now in column 1.
			w66.LeftAttach = ((uint)(1));
			w66.RightAttach = ((uint)(2));
			w66.XOptions = ((global::Gtk.AttachOptions)(4));
			w66.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table6.Gtk.Table+TableChild
			this.hbox7 = new global::Gtk.HBox ();
			this.hbox7.Name = "hbox7";
			this.hbox7.Spacing = 6;
			// Container child hbox7.Gtk.Box+BoxChild
			this.cbCUDAFastMath = new global::Gtk.CheckButton ();
			this.cbCUDAFastMath.TooltipMarkup = "Enables faster mathematical functions (such as cos, sin, exp) at the risk of less accurate results.";
			this.cbCUDAFastMath.CanFocus = true;
			this.cbCUDAFastMath.Name = "cbCUDAFastMath";
			// Starts unchecked, as do the other three floating point switches on this page.
			this.cbCUDAFastMath.Label = global::Mono.Unix.Catalog.GetString ("Fast math");
			this.cbCUDAFastMath.DrawIndicator = true;
			this.cbCUDAFastMath.UseUnderline = true;
			this.hbox7.Add (this.cbCUDAFastMath);
			global::Gtk.Box.BoxChild w67 = ((global::Gtk.Box.BoxChild)(this.hbox7 [this.cbCUDAFastMath]));
			// Only Position is set, so both boxes expand to share the row's spare width.
			w67.Position = 0;
			// Container child hbox7.Gtk.Box+BoxChild
			this.cbCUDAftz = new global::Gtk.CheckButton ();
			this.cbCUDAftz.TooltipMarkup = "Automatically flushes denormalized floating point numbers to zero, resulting in a potential speed-up.";
			this.cbCUDAftz.CanFocus = true;
			this.cbCUDAftz.Name = "cbCUDAftz";
			// The field name ends in "ftz"; the visible label is "Flush to zero".
			this.cbCUDAftz.Label = global::Mono.Unix.Catalog.GetString ("Flush to zero");
			this.cbCUDAftz.DrawIndicator = true;
			this.cbCUDAftz.UseUnderline = true;
			this.hbox7.Add (this.cbCUDAftz);
			global::Gtk.Box.BoxChild w68 = ((global::Gtk.Box.BoxChild)(this.hbox7 [this.cbCUDAftz]));
			w68.Position = 1;
			this.table6.Add (this.hbox7);
			global::Gtk.Table.TableChild w69 = ((global::Gtk.Table.TableChild)(this.table6 [this.hbox7]));
			w69.TopAttach = ((uint)(3));
			w69.BottomAttach = ((uint)(4));
			w69.LeftAttach = ((uint)(1));
			w69.RightAttach = ((uint)(2));
			w69.XOptions = ((global::Gtk.AttachOptions)(4));
			w69.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table6.Gtk.Table+TableChild
			this.hbox8 = new global::Gtk.HBox ();
			this.hbox8.Name = "hbox8";
			this.hbox8.Spacing = 6;
			// Container child hbox8.Gtk.Box+BoxChild
			this.cbCUDAPrecDiv = new global::Gtk.CheckButton ();
			this.cbCUDAPrecDiv.TooltipMarkup = "Use a precise function for calculating the floating point division";
			this.cbCUDAPrecDiv.CanFocus = true;
			this.cbCUDAPrecDiv.Name = "cbCUDAPrecDiv";
			// Starts unchecked.
			this.cbCUDAPrecDiv.Label = global::Mono.Unix.Catalog.GetString ("Precise div");
			this.cbCUDAPrecDiv.DrawIndicator = true;
			this.cbCUDAPrecDiv.UseUnderline = true;
			this.hbox8.Add (this.cbCUDAPrecDiv);
			global::Gtk.Box.BoxChild w70 = ((global::Gtk.Box.BoxChild)(this.hbox8 [this.cbCUDAPrecDiv]));
			w70.Position = 0;
			// Container child hbox8.Gtk.Box+BoxChild
			this.cbCUDAPreciseSqrt = new global::Gtk.CheckButton ();
			this.cbCUDAPreciseSqrt.TooltipMarkup = "Use a precise function for calculating the square root of a floating point number";
			this.cbCUDAPreciseSqrt.CanFocus = true;
			this.cbCUDAPreciseSqrt.Name = "cbCUDAPreciseSqrt";
			this.cbCUDAPreciseSqrt.Label = global::Mono.Unix.Catalog.GetString ("Precise sqrt");
			this.cbCUDAPreciseSqrt.DrawIndicator = true;
			this.cbCUDAPreciseSqrt.UseUnderline = true;
			this.hbox8.Add (this.cbCUDAPreciseSqrt);
			global::Gtk.Box.BoxChild w71 = ((global::Gtk.Box.BoxChild)(this.hbox8 [this.cbCUDAPreciseSqrt]));
			w71.Position = 1;
			this.table6.Add (this.hbox8);
			global::Gtk.Table.TableChild w72 = ((global::Gtk.Table.TableChild)(this.table6 [this.hbox8]));
			// Row 4, column 1.
			w72.TopAttach = ((uint)(4));
			w72.BottomAttach = ((uint)(5));
			w72.LeftAttach = ((uint)(1));
			w72.RightAttach = ((uint)(2));
			w72.XOptions = ((global::Gtk.AttachOptions)(4));
			w72.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table6.Gtk.Table+TableChild
			this.label23 = new global::Gtk.Label ();
			this.label23.Name = "label23";
			this.label23.Xalign = 1F;
			// Caption for row 3 only. The row 4 switches below it have no caption of their own.
			this.label23.LabelProp = global::Mono.Unix.Catalog.GetString ("Floating point options:");
			this.table6.Add (this.label23);
			global::Gtk.Table.TableChild w73 = ((global::Gtk.Table.TableChild)(this.table6 [this.label23]));
			w73.TopAttach = ((uint)(3));
			w73.BottomAttach = ((uint)(4));
			w73.XOptions = ((global::Gtk.AttachOptions)(4));
			w73.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table6.Gtk.Table+TableChild
			this.label24 = new global::Gtk.Label ();
			// Inside this markup tooltip, the \" escapes are C# quotes around the bold word
			// "default".
			this.label24.TooltipMarkup = "Specifies the CUDA compute architecture to generate code for. Higher settings allow features of newer GPUs. If the setting is selected too high, the GPU driver may refuse to run the code. The setting \"<b>default</b>\" selects the highest setting for the current system. This setting is useful when you aim to distribute your code.";
			this.label24.Name = "label24";
			this.label24.Xalign = 1F;
			// The same caption text as on the x86/x64 table; the tooltips tell the two apart.
			this.label24.LabelProp = global::Mono.Unix.Catalog.GetString ("Target architecture:");
			this.table6.Add (this.label24);
			global::Gtk.Table.TableChild w74 = ((global::Gtk.Table.TableChild)(this.table6 [this.label24]));
			w74.XOptions = ((global::Gtk.AttachOptions)(4));
			w74.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table6.Gtk.Table+TableChild
			this.label25 = new global::Gtk.Label ();
			this.label25.TooltipMarkup = "Specifies the PTX (Parallel Thread Execution) version to be used for generating code.";
			this.label25.Name = "label25";
			this.label25.Xalign = 1F;
			this.label25.LabelProp = global::Mono.Unix.Catalog.GetString ("PTX version:");
			this.table6.Add (this.label25);
			global::Gtk.Table.TableChild w75 = ((global::Gtk.Table.TableChild)(this.table6 [this.label25]));
			w75.TopAttach = ((uint)(1));
			w75.BottomAttach = ((uint)(2));
			w75.XOptions = ((global::Gtk.AttachOptions)(4));
			w75.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table6.Gtk.Table+TableChild
			this.label26 = new global::Gtk.Label ();
			this.label26.Name = "label26";
			this.label26.Xalign = 1F;
			// Caption for row 5. The switches in rows 6 and 7 have none.
			this.label26.LabelProp = global::Mono.Unix.Catalog.GetString ("Advanced features:");
			this.table6.Add (this.label26);
			global::Gtk.Table.TableChild w76 = ((global::Gtk.Table.TableChild)(this.table6 [this.label26]));
			w76.TopAttach = ((uint)(5));
			w76.BottomAttach = ((uint)(6));
			w76.XOptions = ((global::Gtk.AttachOptions)(4));
			w76.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table6.Gtk.Table+TableChild
			this.label30 = new global::Gtk.Label ();
			this.label30.TooltipMarkup = "The compiler optimization level to use for CUDA targets. The higher the setting, the longer the compilation may take.";
			this.label30.Name = "label30";
			this.label30.Xalign = 1F;
			// Row 2 caption, paired with cmbCUDAOptimizationMode.
			this.label30.LabelProp = global::Mono.Unix.Catalog.GetString ("Optimization level:");
			this.table6.Add (this.label30);
			global::Gtk.Table.TableChild w77 = ((global::Gtk.Table.TableChild)(this.table6 [this.label30]));
			w77.TopAttach = ((uint)(2));
			w77.BottomAttach = ((uint)(3));
			w77.XOptions = ((global::Gtk.AttachOptions)(4));
			w77.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table6.Gtk.Table+TableChild
			this.label32 = new global::Gtk.Label ();
			this.label32.Name = "label32";
			this.label32.Xalign = 1F;
			// Row 8 caption for the line-number info box.
			this.label32.LabelProp = global::Mono.Unix.Catalog.GetString ("Debugging:");
			this.table6.Add (this.label32);
			global::Gtk.Table.TableChild w78 = ((global::Gtk.Table.TableChild)(this.table6 [this.label32]));
			w78.TopAttach = ((uint)(8));
			w78.BottomAttach = ((uint)(9));
			w78.XOptions = ((global::Gtk.AttachOptions)(4));
			w78.YOptions = ((global::Gtk.AttachOptions)(4));
			// The CUDA table becomes the single child of the third back-end expander.
			this.expander9.Add (this.table6);
			this.GtkLabel41 = new global::Gtk.Label ();
			this.GtkLabel41.Name = "GtkLabel41";
			this.GtkLabel41.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>CUDA code generation options</b>");
			this.GtkLabel41.UseMarkup = true;
			this.GtkLabel41.UseUnderline = true;
			this.expander9.LabelWidget = this.GtkLabel41;
			this.vbox6.Add (this.expander9);
			global::Gtk.Box.BoxChild w80 = ((global::Gtk.Box.BoxChild)(this.vbox6 [this.expander9]));
			w80.Position = 2;
			w80.Expand = false;
			w80.Fill = false;
			// Adds the back-end page. One page already exists, so Add appends it as index 1.
			this.notebook.Add (this.vbox6);
			global::Gtk.Notebook.NotebookChild w81 = ((global::Gtk.Notebook.NotebookChild)(this.notebook [this.vbox6]));
			// Position 1 matches the index Add already gave the page, so this assignment moves
			// nothing.
			w81.Position = 1;
			this.label2 = new global::Gtk.Label ();
			this.label2.Name = "label2";
			this.label2.LabelProp = global::Mono.Unix.Catalog.GetString ("Compiler back-end");
			// Tab caption "Compiler back-end".
			this.notebook.SetTabLabel (this.vbox6, this.label2);
			this.label2.ShowAll ();
			// Container child notebook.Gtk.Notebook+NotebookChild
			this.expander13 = new global::Gtk.Expander (null);
			this.expander13.CanFocus = true;
			this.expander13.Name = "expander13";
			this.expander13.Expanded = true;
			// A 6-pixel border keeps the expander off the page edges.
			this.expander13.BorderWidth = ((uint)(6));
			// Container child expander13.Gtk.Container+ContainerChild
			this.GtkAlignment4 = new global::Gtk.Alignment (0F, 0F, 1F, 1F);
			this.GtkAlignment4.Name = "GtkAlignment4";
			this.GtkAlignment4.LeftPadding = ((uint)(12));
			// Container child GtkAlignment4.Gtk.Container+ContainerChild
			this.table10 = new global::Gtk.Table (((uint)(1)), ((uint)(2)), false);
			this.table10.Name = "table10";
			this.table10.RowSpacing = ((uint)(6));
			this.table10.ColumnSpacing = ((uint)(18));
			// Container child table10.Gtk.Table+TableChild
			this.hbox13 = new global::Gtk.HBox ();
			this.hbox13.Name = "hbox13";
			this.hbox13.Spacing = 6;
			// Container child hbox13.Gtk.Box+BoxChild
			this.cmbCUDAJITOptimizationLevel = Gtk.ComboBox.NewText ();
			this.cmbCUDAJITOptimizationLevel.AppendText (global::Mono.Unix.Catalog.GetString ("Off (O0)"));
			this.cmbCUDAJITOptimizationLevel.AppendText (global::Mono.Unix.Catalog.GetString ("Low (O1)"));
			this.cmbCUDAJITOptimizationLevel.AppendText (global::Mono.Unix.Catalog.GetString ("Medium (O2)"));
			this.cmbCUDAJITOptimizationLevel.AppendText (global::Mono.Unix.Catalog.GetString ("High (O3)"));
			this.cmbCUDAJITOptimizationLevel.AppendText (global::Mono.Unix.Catalog.GetString ("Maximal (O4)"));
			this.cmbCUDAJITOptimizationLevel.TooltipMarkup = "Sets the optimization level of the CUDA JIT. Higher values result in code with better performance, but slower compile time.";
			this.cmbCUDAJITOptimizationLevel.Name = "cmbCUDAJITOptimizationLevel";
			// Starts at index 0, "Off (O0)".
			this.cmbCUDAJITOptimizationLevel.Active = 0;
			this.hbox13.Add (this.cmbCUDAJITOptimizationLevel);
			global::Gtk.Box.BoxChild w82 = ((global::Gtk.Box.BoxChild)(this.hbox13 [this.cmbCUDAJITOptimizationLevel]));
			w82.Position = 0;
			// Expand and Fill false keep the combo at its natural width even though its box spans
			// the rest of the row.
			w82.Expand = false;
			w82.Fill = false;
			this.table10.Add (this.hbox13);
			global::Gtk.Table.TableChild w83 = ((global::Gtk.Table.TableChild)(this.table10 [this.hbox13]));
			// Column 1. XOptions is not changed, so it keeps Expand|Fill and hbox13 takes the
			// spare width; the combo inside stays narrow.
			w83.LeftAttach = ((uint)(1));
			w83.RightAttach = ((uint)(2));
			w83.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table10.Gtk.Table+TableChild
			this.label38 = new global::Gtk.Label ();
			this.label38.Name = "label38";
			// No Xalign is set, so this caption keeps the default centring.
			this.label38.LabelProp = global::Mono.Unix.Catalog.GetString ("Optimization level:");
			this.table10.Add (this.label38);
			global::Gtk.Table.TableChild w84 = ((global::Gtk.Table.TableChild)(this.table10 [this.label38]));
			w84.XOptions = ((global::Gtk.AttachOptions)(4));
			w84.YOptions = ((global::Gtk.AttachOptions)(4));
			this.GtkAlignment4.Add (this.table10);
			this.expander13.Add (this.GtkAlignment4);
			this.GtkLabel61 = new global::Gtk.Label ();
			this.GtkLabel61.Name = "GtkLabel61";
			this.GtkLabel61.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>CUDA Just-in-time compiler</b>");
			this.GtkLabel61.UseMarkup = true;
			this.GtkLabel61.UseUnderline = true;
			this.expander13.LabelWidget = this.GtkLabel61;
			this.notebook.Add (this.expander13);
			global::Gtk.Notebook.NotebookChild w85 = ((global::Gtk.Notebook.NotebookChild)(this.notebook [this.expander13]));
			// Third page, index 2.
			w85.Position = 2;
			this.label4 = new global::Gtk.Label ();
			this.label4.Name = "label4";
			// Tab caption "JIT Compiler".
			this.label4.LabelProp = global::Mono.Unix.Catalog.GetString ("JIT Compiler");
			this.notebook.SetTabLabel (this.expander13, this.label4);
			this.label4.ShowAll ();
			// Container child notebook.Gtk.Notebook+NotebookChild
			this.frame2 = new global::Gtk.Frame ();
			this.frame2.Name = "frame2";
			// The value 0 of Gtk.ShadowType is None, so the frame draws no outline, only its
			// italic label widget at the top.
			this.frame2.ShadowType = ((global::Gtk.ShadowType)(0));
			this.frame2.BorderWidth = ((uint)(8));
			// Container child frame2.Gtk.Container+ContainerChild
			this.vbox5 = new global::Gtk.VBox ();
			this.vbox5.Name = "vbox5";
			// Spacing 12 separates three expanders: program execution, memory management and
			// image/video/rendering.
			this.vbox5.Spacing = 12;
			this.vbox5.BorderWidth = ((uint)(5));
			// Container child vbox5.Gtk.Box+BoxChild
			this.expander4 = new global::Gtk.Expander (null);
			this.expander4.CanFocus = true;
			this.expander4.Name = "expander4";
			// This expander sets no Spacing, unlike most others in the dialog.
			this.expander4.Expanded = true;
			// Container child expander4.Gtk.Container+ContainerChild
			this.GtkAlignment3 = new global::Gtk.Alignment (0F, 0F, 1F, 1F);
			this.GtkAlignment3.Name = "GtkAlignment3";
			this.GtkAlignment3.LeftPadding = ((uint)(12));
			// Container child GtkAlignment3.Gtk.Container+ContainerChild
			this.table2 = new global::Gtk.Table (((uint)(5)), ((uint)(2)), false);
			this.table2.Name = "table2";
			this.table2.RowSpacing = ((uint)(6));
			this.table2.ColumnSpacing = ((uint)(18));
			// Container child table2.Gtk.Table+TableChild
			this.chkCUDA16bitFloatTextures = new global::Gtk.CheckButton ();
			this.chkCUDA16bitFloatTextures.TooltipMarkup = "Internally use 16-bit floating point texture formats (instead of 32-bit floating point), reducing the memory bandwidth requirements, at the cost of numerical accuracy. This setting is recommended in real-time video processing applications. Note: requires the explicit use of the hardware texturing unit, otherwise this setting has no effect!";
			this.chkCUDA16bitFloatTextures.CanFocus = true;
			this.chkCUDA16bitFloatTextures.Name = "chkCUDA16bitFloatTextures";
			this.chkCUDA16bitFloatTextures.Label = global::Mono.Unix.Catalog.GetString ("Use CUDA 16-bit float textures");
			// Starts checked, like the other three check boxes on this table.
			this.chkCUDA16bitFloatTextures.Active = true;
			this.chkCUDA16bitFloatTextures.DrawIndicator = true;
			this.chkCUDA16bitFloatTextures.UseUnderline = true;
			this.table2.Add (this.chkCUDA16bitFloatTextures);
			global::Gtk.Table.TableChild w86 = ((global::Gtk.Table.TableChild)(this.table2 [this.chkCUDA16bitFloatTextures]));
			// Row 2, column 0.
			w86.TopAttach = ((uint)(2));
			w86.BottomAttach = ((uint)(3));
			w86.XOptions = ((global::Gtk.AttachOptions)(4));
			w86.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table2.Gtk.Table+TableChild
			this.chkCUDAConcurrency = new global::Gtk.CheckButton ();
			this.chkCUDAConcurrency.TooltipMarkup = "Allows CUDA kernels to be scheduled asynchronously and simultaneously. Often increases the runtime performance by 10%-50%.";
			this.chkCUDAConcurrency.CanFocus = true;
			this.chkCUDAConcurrency.Name = "chkCUDAConcurrency";
			// Mnemonic Alt+C. No attach values change below, so it stays in row 0, column 0.
			this.chkCUDAConcurrency.Label = global::Mono.Unix.Catalog.GetString ("CUDA _concurrent kernels");
			this.chkCUDAConcurrency.Active = true;
			this.chkCUDAConcurrency.DrawIndicator = true;
			this.chkCUDAConcurrency.UseUnderline = true;
			this.table2.Add (this.chkCUDAConcurrency);
			global::Gtk.Table.TableChild w87 = ((global::Gtk.Table.TableChild)(this.table2 [this.chkCUDAConcurrency]));
			w87.XOptions = ((global::Gtk.AttachOptions)(4));
			w87.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table2.Gtk.Table+TableChild
			this.chkCUDAStreaming = new global::Gtk.CheckButton ();
			this.chkCUDAStreaming.TooltipMarkup = "Enables the automatic use of CUDA pinned host memory, for faster transfers from CPU memory to GPU memory and back.";
			this.chkCUDAStreaming.CanFocus = true;
			this.chkCUDAStreaming.Name = "chkCUDAStreaming";
			// Mnemonic Alt+P. The box sits in row 1, column 0.
			this.chkCUDAStreaming.Label = global::Mono.Unix.Catalog.GetString ("Use CUDA _pinned host memory");
			this.chkCUDAStreaming.Active = true;
			this.chkCUDAStreaming.DrawIndicator = true;
			this.chkCUDAStreaming.UseUnderline = true;
			this.table2.Add (this.chkCUDAStreaming);
			global::Gtk.Table.TableChild w88 = ((global::Gtk.Table.TableChild)(this.table2 [this.chkCUDAStreaming]));
			w88.TopAttach = ((uint)(1));
			w88.BottomAttach = ((uint)(2));
			w88.XOptions = ((global::Gtk.AttachOptions)(4));
			w88.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table2.Gtk.Table+TableChild
			this.chkOpenMPEnabled = new global::Gtk.CheckButton ();
			this.chkOpenMPEnabled.TooltipMarkup = "Automatically use multi-threaded OpenMP for accelerating kernel functions executed on the CPU. Note that this is an overall setting, multi-threading is only activated when the kernel function is sufficiently complex.";
			this.chkOpenMPEnabled.CanFocus = true;
			this.chkOpenMPEnabled.Name = "chkOpenMPEnabled";
			// Mnemonic Alt+O. Row 3 pairs it with the "Max. CPU threads" box in column 1.
			this.chkOpenMPEnabled.Label = global::Mono.Unix.Catalog.GetString ("Enable _OpenMP");
			this.chkOpenMPEnabled.Active = true;
			this.chkOpenMPEnabled.DrawIndicator = true;
			this.chkOpenMPEnabled.UseUnderline = true;
			this.table2.Add (this.chkOpenMPEnabled);
			global::Gtk.Table.TableChild w89 = ((global::Gtk.Table.TableChild)(this.table2 [this.chkOpenMPEnabled]));
			w89.TopAttach = ((uint)(3));
			w89.BottomAttach = ((uint)(4));
			w89.XOptions = ((global::Gtk.AttachOptions)(4));
			w89.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table2.Gtk.Table+TableChild
			this.cmbGPUSchedulingMode = Gtk.ComboBox.NewText ();
			// Index 0 "Maximize Performance" and index 1 "Maximize Stability". The tooltip on
			// label7 describes both in this order.
			this.cmbGPUSchedulingMode.AppendText (global::Mono.Unix.Catalog.GetString ("Maximize Performance"));
			this.cmbGPUSchedulingMode.AppendText (global::Mono.Unix.Catalog.GetString ("Maximize Stability"));
			this.cmbGPUSchedulingMode.Name = "cmbGPUSchedulingMode";
			// Starts at index 0, "Maximize Performance".
			this.cmbGPUSchedulingMode.Active = 0;
			this.table2.Add (this.cmbGPUSchedulingMode);
			global::Gtk.Table.TableChild w90 = ((global::Gtk.Table.TableChild)(this.table2 [this.cmbGPUSchedulingMode]));
			// Row 4, column 1.
			w90.TopAttach = ((uint)(4));
			w90.BottomAttach = ((uint)(5));
			w90.LeftAttach = ((uint)(1));
			w90.RightAttach = ((uint)(2));
			w90.XOptions = ((global::Gtk.AttachOptions)(4));
			w90.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table2.Gtk.Table+TableChild
			this.hbox1 = new global::Gtk.HBox ();
			this.hbox1.Name = "hbox1";
			this.hbox1.Spacing = 6;
			// Container child hbox1.Gtk.Box+BoxChild
			this.label6 = new global::Gtk.Label ();
			this.label6.Name = "label6";
			this.label6.LabelProp = global::Mono.Unix.Catalog.GetString ("Max. concurrent kernels:");
			this.hbox1.Add (this.label6);
			global::Gtk.Box.BoxChild w91 = ((global::Gtk.Box.BoxChild)(this.hbox1 [this.label6]));
			w91.Position = 0;
			// The caption keeps its natural width; nothing in this box expands.
			w91.Expand = false;
			w91.Fill = false;
			// Container child hbox1.Gtk.Box+BoxChild
			this.spinCUDAConcurrentKernels = new global::Gtk.SpinButton (0, 8, 1);
			this.spinCUDAConcurrentKernels.TooltipMarkup = "The maximum number of kernels that can be scheduled concurrently. Note that values larger than 2 only make sense when the hardware supports it.";
			// Sensitive false makes the spin button start greyed out, so it ignores input. Nothing
			// in Build makes it sensitive again.
			this.spinCUDAConcurrentKernels.Sensitive = false;
			this.spinCUDAConcurrentKernels.CanFocus = true;
			this.spinCUDAConcurrentKernels.Name = "spinCUDAConcurrentKernels";
			// A page step of 10 exceeds the whole 0–8 range. From the initial value 4, Page Up
			// gives 14, which is clamped to 8; Page Down gives -6, which is clamped to 0.
			this.spinCUDAConcurrentKernels.Adjustment.PageIncrement = 10;
			this.spinCUDAConcurrentKernels.ClimbRate = 1;
			this.spinCUDAConcurrentKernels.Numeric = true;
			// Starts at 4, the middle of the range.
			this.spinCUDAConcurrentKernels.Value = 4;
			this.hbox1.Add (this.spinCUDAConcurrentKernels);
			global::Gtk.Box.BoxChild w92 = ((global::Gtk.Box.BoxChild)(this.hbox1 [this.spinCUDAConcurrentKernels]));
			w92.Position = 1;
			w92.Expand = false;
			w92.Fill = false;
			this.table2.Add (this.hbox1);
			global::Gtk.Table.TableChild w93 = ((global::Gtk.Table.TableChild)(this.table2 [this.hbox1]));
			// Column 1 of row 0. XOptions is not changed, so the box keeps Expand|Fill.
			w93.LeftAttach = ((uint)(1));
			w93.RightAttach = ((uint)(2));
			w93.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table2.Gtk.Table+TableChild
			this.hbox2 = new global::Gtk.HBox ();
			this.hbox2.Name = "hbox2";
			this.hbox2.Spacing = 6;
			// Container child hbox2.Gtk.Box+BoxChild
			this.label5 = new global::Gtk.Label ();
			this.label5.Name = "label5";
			this.label5.LabelProp = global::Mono.Unix.Catalog.GetString ("Max. CPU threads:");
			this.hbox2.Add (this.label5);
			global::Gtk.Box.BoxChild w94 = ((global::Gtk.Box.BoxChild)(this.hbox2 [this.label5]));
			w94.Position = 0;
			w94.Expand = false;
			w94.Fill = false;
			// Container child hbox2.Gtk.Box+BoxChild
			this.spinOpenMPMaxThreads = new global::Gtk.SpinButton (0, 8, 1);
			this.spinOpenMPMaxThreads.TooltipMarkup = "The maximum number of CPU threads to be used by OpenMP. ";
			this.spinOpenMPMaxThreads.CanFocus = true;
			this.spinOpenMPMaxThreads.Name = "spinOpenMPMaxThreads";
			// From the initial value 8, Page Down gives -2, which is clamped to 0. Page Up stays
			// at 8.
			this.spinOpenMPMaxThreads.Adjustment.PageIncrement = 10;
			this.spinOpenMPMaxThreads.ClimbRate = 1;
			this.spinOpenMPMaxThreads.Numeric = true;
			// Starts at the upper bound, 8.
			this.spinOpenMPMaxThreads.Value = 8;
			this.hbox2.Add (this.spinOpenMPMaxThreads);
			global::Gtk.Box.BoxChild w95 = ((global::Gtk.Box.BoxChild)(this.hbox2 [this.spinOpenMPMaxThreads]));
			w95.Position = 1;
			w95.Expand = false;
			w95.Fill = false;
			this.table2.Add (this.hbox2);
			global::Gtk.Table.TableChild w96 = ((global::Gtk.Table.TableChild)(this.table2 [this.hbox2]));
			w96.TopAttach = ((uint)(3));
			w96.BottomAttach = ((uint)(4));
			w96.LeftAttach = ((uint)(1));
			w96.RightAttach = ((uint)(2));
			w96.XOptions = ((global::Gtk.AttachOptions)(4));
			w96.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table2.Gtk.Table+TableChild
			this.label7 = new global::Gtk.Label ();
			// Long markup tooltip. The \n\n breaks separate the two modes, and <i> italicises
			// their names.
			this.label7.TooltipMarkup = "Controls the trade-off CPU vs GPU:\n\n<i>MaximizePerformance</i> - Attempts to perform as many operations as possible on the GPU (potentially leading to memory failure if there is insufficient memory available. Recommended for systems with a lot of GPU memory).\n\n<i>MaximizeStability</i> - Performs operations on the CPU if there is not enough GPU memory available. For example, processing 512 MB images when the GPU only has 1 GB memory available. The resulting program may be slower. (FAULT-TOLERANT mode)\n\n";
			this.label7.Name = "label7";
			// Xalign 0 left-aligns the caption in row 4.
			this.label7.Xalign = 0F;
			this.label7.LabelProp = global::Mono.Unix.Catalog.GetString ("GPU Scheduling mode");
			this.table2.Add (this.label7);
			global::Gtk.Table.TableChild w97 = ((global::Gtk.Table.TableChild)(this.table2 [this.label7]));
			w97.TopAttach = ((uint)(4));
			w97.BottomAttach = ((uint)(5));
			w97.XOptions = ((global::Gtk.AttachOptions)(4));
			w97.YOptions = ((global::Gtk.AttachOptions)(4));
			// The scheduling table goes into the indenting alignment, which goes into the
			// expander.
			this.GtkAlignment3.Add (this.table2);
			this.expander4.Add (this.GtkAlignment3);
			this.GtkLabel37 = new global::Gtk.Label ();
			this.GtkLabel37.Name = "GtkLabel37";
			// Bold section heading "Program execution".
			this.GtkLabel37.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>Program execution</b>");
			this.GtkLabel37.UseMarkup = true;
			this.GtkLabel37.UseUnderline = true;
			this.expander4.LabelWidget = this.GtkLabel37;
			this.vbox5.Add (this.expander4);
			global::Gtk.Box.BoxChild w99 = ((global::Gtk.Box.BoxChild)(this.vbox5 [this.expander4]));
			// First section of the runtime page; natural height.
			w99.Position = 0;
			w99.Expand = false;
			w99.Fill = false;
			// Container child vbox5.Gtk.Box+BoxChild
			this.expander5 = new global::Gtk.Expander (null);
			this.expander5.CanFocus = true;
			this.expander5.Name = "expander5";
			this.expander5.Expanded = true;
			// Spacing 4 between header and content, smaller than the 5 used on other pages.
			this.expander5.Spacing = 4;
			// Container child expander5.Gtk.Container+ContainerChild
			this.alignment1 = new global::Gtk.Alignment (0.5F, 0.5F, 1F, 1F);
			this.alignment1.Name = "alignment1";
			this.alignment1.LeftPadding = ((uint)(12));
			// Container child alignment1.Gtk.Container+ContainerChild
			this.table3 = new global::Gtk.Table (((uint)(4)), ((uint)(2)), false);
			this.table3.Name = "table3";
			this.table3.RowSpacing = ((uint)(6));
			this.table3.ColumnSpacing = ((uint)(18));
			// Container child table3.Gtk.Table+TableChild
			this.cmbGPUMemoryModel = Gtk.ComboBox.NewText ();
			// Three footprints in order: 0 small, 1 medium, 2 large. The tooltip on label9
			// describes them in this order.
			this.cmbGPUMemoryModel.AppendText (global::Mono.Unix.Catalog.GetString ("Small footprint"));
			this.cmbGPUMemoryModel.AppendText (global::Mono.Unix.Catalog.GetString ("Medium footprint"));
			this.cmbGPUMemoryModel.AppendText (global::Mono.Unix.Catalog.GetString ("Large footprint"));
			this.cmbGPUMemoryModel.Name = "cmbGPUMemoryModel";
			// Starts at index 0, "Small footprint".
			this.cmbGPUMemoryModel.Active = 0;
			this.table3.Add (this.cmbGPUMemoryModel);
			global::Gtk.Table.TableChild w100 = ((global::Gtk.Table.TableChild)(this.table3 [this.cmbGPUMemoryModel]));
			// Column 1 of row 0. XOptions keeps Add's Expand|Fill, unlike the block-size combo
			// below, which is Fill only.
			w100.LeftAttach = ((uint)(1));
			w100.RightAttach = ((uint)(2));
			w100.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table3.Gtk.Table+TableChild
			this.cmbKernelDynamicMemoryMaxBlockSize = Gtk.ComboBox.NewText ();
			// Six sizes where each index doubles the previous one: index i stands for 16·2^i KB.
			// Index 0 is 16 KB, index 3 is 16·8 = 128 KB, index 5 is 512 KB.
			this.cmbKernelDynamicMemoryMaxBlockSize.AppendText (global::Mono.Unix.Catalog.GetString ("16 KB"));
			this.cmbKernelDynamicMemoryMaxBlockSize.AppendText (global::Mono.Unix.Catalog.GetString ("32 KB"));
			this.cmbKernelDynamicMemoryMaxBlockSize.AppendText (global::Mono.Unix.Catalog.GetString ("64 KB"));
			this.cmbKernelDynamicMemoryMaxBlockSize.AppendText (global::Mono.Unix.Catalog.GetString ("128 KB"));
			this.cmbKernelDynamicMemoryMaxBlockSize.AppendText (global::Mono.Unix.Catalog.GetString ("256 KB"));
			this.cmbKernelDynamicMemoryMaxBlockSize.AppendText (global::Mono.Unix.Catalog.GetString ("512 KB"));
			this.cmbKernelDynamicMemoryMaxBlockSize.Name = "cmbKernelDynamicMemoryMaxBlockSize";
			// Starts at index 0, 16 KB.
			this.cmbKernelDynamicMemoryMaxBlockSize.Active = 0;
			this.table3.Add (this.cmbKernelDynamicMemoryMaxBlockSize);
			global::Gtk.Table.TableChild w101 = ((global::Gtk.Table.TableChild)(this.table3 [this.cmbKernelDynamicMemoryMaxBlockSize]));
			w101.TopAttach = ((uint)(3));
			w101.BottomAttach = ((uint)(4));
			w101.LeftAttach = ((uint)(1));
			w101.RightAttach = ((uint)(2));
			w101.XOptions = ((global::Gtk.AttachOptions)(4));
			w101.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table3.Gtk.Table+TableChild
			this.hbox4 = new global::Gtk.HBox ();
			this.hbox4.Name = "hbox4";
			this.hbox4.Spacing = 6;
			// Container child hbox4.Gtk.Box+BoxChild
			this.spinGPUSystemReserve = new global::Gtk.SpinButton (0, 4096, 16);
			this.spinGPUSystemReserve.TooltipMarkup = "The amount of GPU memory reserved for the system (in MB). The Quasar runtime system will not use the reserved memory (so that other desktop programs can still run correctly). Default value = 160 MB. This value can be decreased at the user's risk to obtain more GPU memory for processing.";
			this.spinGPUSystemReserve.CanFocus = true;
			this.spinGPUSystemReserve.Name = "spinGPUSystemReserve";
			// Page Up and Page Down move by 128, eight arrow steps at a time.
			this.spinGPUSystemReserve.Adjustment.PageIncrement = 128;
			this.spinGPUSystemReserve.ClimbRate = 1;
			this.spinGPUSystemReserve.Numeric = true;
			// 190 is not a multiple of 16. SnapToTicks is left off, so arrow steps go from the
			// current value: 190, 206, 222, and so on.
			this.spinGPUSystemReserve.Value = 190;
			this.hbox4.Add (this.spinGPUSystemReserve);
			global::Gtk.Box.BoxChild w102 = ((global::Gtk.Box.BoxChild)(this.hbox4 [this.spinGPUSystemReserve]));
			w102.Position = 0;
			w102.Expand = false;
			w102.Fill = false;
			// Container child hbox4.Gtk.Box+BoxChild
			this.label14 = new global::Gtk.Label ();
			this.label14.Name = "label14";
			// A separate unit label; the spin button shows only the number.
			this.label14.LabelProp = global::Mono.Unix.Catalog.GetString ("MB");
			this.hbox4.Add (this.label14);
			global::Gtk.Box.BoxChild w103 = ((global::Gtk.Box.BoxChild)(this.hbox4 [this.label14]));
			w103.Position = 1;
			w103.Expand = false;
			w103.Fill = false;
			this.table3.Add (this.hbox4);
			global::Gtk.Table.TableChild w104 = ((global::Gtk.Table.TableChild)(this.table3 [this.hbox4]));
			// Row 1, column 1, beside the "GPU System reserve" caption.
			w104.TopAttach = ((uint)(1));
			w104.BottomAttach = ((uint)(2));
			w104.LeftAttach = ((uint)(1));
			w104.RightAttach = ((uint)(2));
			w104.XOptions = ((global::Gtk.AttachOptions)(4));
			w104.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table3.Gtk.Table+TableChild
			this.hbox5 = new global::Gtk.HBox ();
			this.hbox5.Name = "hbox5";
			this.hbox5.Spacing = 6;
			// Container child hbox5.Gtk.Box+BoxChild
			this.spinKernelDynamicMemoryReserve = new global::Gtk.SpinButton (0, 1024, 4);
			this.spinKernelDynamicMemoryReserve.TooltipMarkup = "The amount of GPU memory (in MB) reserved for dynamic allocation from kernel/device functions.";
			this.spinKernelDynamicMemoryReserve.CanFocus = true;
			this.spinKernelDynamicMemoryReserve.Name = "spinKernelDynamicMemoryReserve";
			// Page moves are 128, 32 arrow steps. From the initial 4, Page Down gives -124, which
			// is clamped to 0.
			this.spinKernelDynamicMemoryReserve.Adjustment.PageIncrement = 128;
			this.spinKernelDynamicMemoryReserve.ClimbRate = 1;
			this.spinKernelDynamicMemoryReserve.Numeric = true;
			// Starts at 4, one step above the minimum.
			this.spinKernelDynamicMemoryReserve.Value = 4;
			this.hbox5.Add (this.spinKernelDynamicMemoryReserve);
			global::Gtk.Box.BoxChild w105 = ((global::Gtk.Box.BoxChild)(this.hbox5 [this.spinKernelDynamicMemoryReserve]));
			w105.Position = 0;
			w105.Expand = false;
			w105.Fill = false;
			// Container child hbox5.Gtk.Box+BoxChild
			this.label13 = new global::Gtk.Label ();
			this.label13.Name = "label13";
			this.label13.LabelProp = global::Mono.Unix.Catalog.GetString ("MB");
			this.hbox5.Add (this.label13);
			global::Gtk.Box.BoxChild w106 = ((global::Gtk.Box.BoxChild)(this.hbox5 [this.label13]));
			w106.Position = 1;
			w106.Expand = false;
			w106.Fill = false;
			// Container child hbox5.Gtk.Box+BoxChild
			this.hbox11 = new global::Gtk.HBox ();
			this.hbox11.Name = "hbox11";
			this.hbox11.Spacing = 6;
			this.hbox5.Add (this.hbox11);
			global::Gtk.Box.BoxChild w107 = ((global::Gtk.Box.BoxChild)(this.hbox5 [this.hbox11]));
			w107.Position = 2;
			this.table3.Add (this.hbox5);
			global::Gtk.Table.TableChild w108 = ((global::Gtk.Table.TableChild)(this.table3 [this.hbox5]));
			// Row 2, column 1.
			w108.TopAttach = ((uint)(2));
			w108.BottomAttach = ((uint)(3));
			w108.LeftAttach = ((uint)(1));
			w108.RightAttach = ((uint)(2));
			w108.XOptions = ((global::Gtk.AttachOptions)(4));
			w108.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table3.Gtk.Table+TableChild
			this.label12 = new global::Gtk.Label ();
			// Same tooltip as the spin button in this row, so hovering over either the caption or
			// the value shows it.
			this.label12.TooltipMarkup = "The amount of GPU memory (in MB) reserved for dynamic allocation from kernel/device functions.";
			this.label12.Name = "label12";
			// Xalign 0 left-aligns the caption, like all captions on this table.
			this.label12.Xalign = 0F;
			this.label12.LabelProp = global::Mono.Unix.Catalog.GetString ("Kernel dynamic memory reserve");
			this.table3.Add (this.label12);
			global::Gtk.Table.TableChild w109 = ((global::Gtk.Table.TableChild)(this.table3 [this.label12]));
			w109.TopAttach = ((uint)(2));
			w109.BottomAttach = ((uint)(3));
			w109.XOptions = ((global::Gtk.AttachOptions)(4));
			w109.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table3.Gtk.Table+TableChild
			this.label29 = new global::Gtk.Label ();
			// Explains the row 3 combo.
			this.label29.TooltipMarkup = "The maximum size of a memory block that can be dynamically allocated from a kernel function. This parameter is used for optimization of the dynamic memory system. Note: because there is also some overhead involved with memory allocation (e.g. reference counts, always take one size larger than the largest memory block you tend to allocate)";
			this.label29.Name = "label29";
			this.label29.Xalign = 0F;
			this.label29.LabelProp = global::Mono.Unix.Catalog.GetString ("Kernel dyn. memory max alloc size:");
			this.table3.Add (this.label29);
			global::Gtk.Table.TableChild w110 = ((global::Gtk.Table.TableChild)(this.table3 [this.label29]));
			w110.TopAttach = ((uint)(3));
			w110.BottomAttach = ((uint)(4));
			w110.XOptions = ((global::Gtk.AttachOptions)(4));
			w110.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table3.Gtk.Table+TableChild
			this.label8 = new global::Gtk.Label ();
			// Same tooltip text as spinGPUSystemReserve, so caption and value share the
			// explanation.
			this.label8.TooltipMarkup = "The amount of GPU memory reserved for the system (in MB). The Quasar runtime system will not use the reserved memory (so that other desktop programs can still run correctly). Default value = 160 MB. This value can be decreased at the user's risk to obtain more GPU memory for processing.";
			this.label8.Name = "label8";
			this.label8.Xalign = 0F;
			this.label8.LabelProp = global::Mono.Unix.Catalog.GetString ("GPU System reserve");
			this.table3.Add (this.label8);
			global::Gtk.Table.TableChild w111 = ((global::Gtk.Table.TableChild)(this.table3 [this.label8]));
			w111.TopAttach = ((uint)(1));
			w111.BottomAttach = ((uint)(2));
			w111.XOptions = ((global::Gtk.AttachOptions)(4));
			w111.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table3.Gtk.Table+TableChild
			this.label9 = new global::Gtk.Label ();
			// Markup tooltip whose three paragraphs follow the combo's entry order: small, medium,
			// large.
			this.label9.TooltipMarkup = "Controls the GPU memory allocation strategy:\n\n<i>SmallFootPrint</i> - A small memory footprint - opts for conservative memory allocation leaving a lot of GPU memory available for other programs in the system\n\n<i>MediumFootprint</i> - A medium memory footprint - the default mode\n\n<i>LargeFootprint</i> - chooses aggressive memory allocation, consuming a lot of available GPU memory quickly. This option is recommended for GPU memory intensive applications.\n\n";
			this.label9.WidthRequest = 0;
			this.label9.Name = "label9";
			this.label9.Xalign = 0F;
			// Row 0 caption; it keeps the default cell from Add.
			this.label9.LabelProp = global::Mono.Unix.Catalog.GetString ("GPU Memory model");
			this.table3.Add (this.label9);
			global::Gtk.Table.TableChild w112 = ((global::Gtk.Table.TableChild)(this.table3 [this.label9]));
			w112.XOptions = ((global::Gtk.AttachOptions)(4));
			w112.YOptions = ((global::Gtk.AttachOptions)(4));
			// Alignment, then expander: the same nesting as the program-execution section.
			this.alignment1.Add (this.table3);
			this.expander5.Add (this.alignment1);
			this.GtkLabel38 = new global::Gtk.Label ();
			this.GtkLabel38.Name = "GtkLabel38";
			this.GtkLabel38.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>Memory management</b>");
			this.GtkLabel38.UseMarkup = true;
			this.GtkLabel38.UseUnderline = true;
			this.expander5.LabelWidget = this.GtkLabel38;
			this.vbox5.Add (this.expander5);
			global::Gtk.Box.BoxChild w114 = ((global::Gtk.Box.BoxChild)(this.vbox5 [this.expander5]));
			// Second section of the runtime page.
			w114.Position = 1;
			w114.Expand = false;
			w114.Fill = false;
			// Container child vbox5.Gtk.Box+BoxChild
			this.expander11 = new global::Gtk.Expander (null);
			this.expander11.CanFocus = true;
			this.expander11.Name = "expander11";
			this.expander11.Expanded = true;
			// Also uses 4 pixels between header and content.
			this.expander11.Spacing = 4;
			// Container child expander11.Gtk.Container+ContainerChild
			this.alignment2 = new global::Gtk.Alignment (0.5F, 0.5F, 1F, 1F);
			this.alignment2.Name = "alignment2";
			this.alignment2.LeftPadding = ((uint)(12));
			// Container child alignment2.Gtk.Container+ContainerChild
			this.table8 = new global::Gtk.Table (((uint)(3)), ((uint)(2)), false);
			this.table8.Name = "table8";
			this.table8.RowSpacing = ((uint)(6));
			this.table8.ColumnSpacing = ((uint)(18));
			// Container child table8.Gtk.Table+TableChild
			this.chkOpenGLEnabled = new global::Gtk.CheckButton ();
			this.chkOpenGLEnabled.TooltipMarkup = "Enables OpenGL hardware acceleration for visualization. In some circumstances (e.g. remote desktop connections) you may want to turn this feature off.";
			this.chkOpenGLEnabled.CanFocus = true;
			this.chkOpenGLEnabled.Name = "chkOpenGLEnabled";
			this.chkOpenGLEnabled.Label = global::Mono.Unix.Catalog.GetString ("Enable OpenGL Visualization");
			// Starts checked.
			this.chkOpenGLEnabled.Active = true;
			this.chkOpenGLEnabled.DrawIndicator = true;
			this.chkOpenGLEnabled.UseUnderline = true;
			this.table8.Add (this.chkOpenGLEnabled);
			global::Gtk.Table.TableChild w115 = ((global::Gtk.Table.TableChild)(this.table8 [this.chkOpenGLEnabled]));
			// Row 1, column 0. Column 1 of this row is left empty.
			w115.TopAttach = ((uint)(1));
			w115.BottomAttach = ((uint)(2));
			w115.XOptions = ((global::Gtk.AttachOptions)(4));
			w115.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table8.Gtk.Table+TableChild
			this.hbox10 = new global::Gtk.HBox ();
			this.hbox10.Name = "hbox10";
			this.hbox10.Spacing = 6;
			// Container child hbox10.Gtk.Box+BoxChild
			this.cmbOpenGLAntiAliasing = Gtk.ComboBox.NewText ();
			// Index 0 "Off". Every later index i stands for 2^i-fold antialiasing: index 1 is 2x,
			// index 3 is 2^3 = 8x, index 4 is 16x.
			this.cmbOpenGLAntiAliasing.AppendText (global::Mono.Unix.Catalog.GetString ("Off"));
			this.cmbOpenGLAntiAliasing.AppendText (global::Mono.Unix.Catalog.GetString ("2x antialiasing"));
			this.cmbOpenGLAntiAliasing.AppendText (global::Mono.Unix.Catalog.GetString ("4x antialiasing"));
			this.cmbOpenGLAntiAliasing.AppendText (global::Mono.Unix.Catalog.GetString ("8x antialiasing"));
			this.cmbOpenGLAntiAliasing.AppendText (global::Mono.Unix.Catalog.GetString ("16x antialiasing"));
			this.cmbOpenGLAntiAliasing.Name = "cmbOpenGLAntiAliasing";
			// Starts at index 0, "Off".
			this.cmbOpenGLAntiAliasing.Active = 0;
			this.hbox10.Add (this.cmbOpenGLAntiAliasing);
			global::Gtk.Box.BoxChild w116 = ((global::Gtk.Box.BoxChild)(this.hbox10 [this.cmbOpenGLAntiAliasing]));
			w116.Position = 0;
			// Inside hbox10 the combo keeps its natural width, like the JIT level combo.
			w116.Expand = false;
			w116.Fill = false;
			this.table8.Add (this.hbox10);
			global::Gtk.Table.TableChild w117 = ((global::Gtk.Table.TableChild)(this.table8 [this.hbox10]));
			// Row 2, column 1. Only YOptions is set, so horizontally hbox10 keeps Expand|Fill.
			w117.TopAttach = ((uint)(2));
			w117.BottomAttach = ((uint)(3));
			w117.LeftAttach = ((uint)(1));
			w117.RightAttach = ((uint)(2));
			w117.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table8.Gtk.Table+TableChild
			this.hbox9 = new global::Gtk.HBox ();
			this.hbox9.Name = "hbox9";
			this.hbox9.Spacing = 6;
			// Container child hbox9.Gtk.Box+BoxChild
			this.cmbImageCodecProvider = Gtk.ComboBox.NewText ();
			// Two providers in order: index 0 is the first entry, index 1 "GTK+". The tooltip on
			// label27 lists them in the same order.
			this.cmbImageCodecProvider.AppendText (global::Mono.Unix.Catalog.GetString ("GDI+"));
			this.cmbImageCodecProvider.AppendText (global::Mono.Unix.Catalog.GetString ("GTK+"));
			this.cmbImageCodecProvider.Name = "cmbImageCodecProvider";
			// Starts at index 0, the first provider.
			this.cmbImageCodecProvider.Active = 0;
			this.hbox9.Add (this.cmbImageCodecProvider);
			global::Gtk.Box.BoxChild w118 = ((global::Gtk.Box.BoxChild)(this.hbox9 [this.cmbImageCodecProvider]));
			w118.Position = 0;
			w118.Expand = false;
			w118.Fill = false;
			this.table8.Add (this.hbox9);
			global::Gtk.Table.TableChild w119 = ((global::Gtk.Table.TableChild)(this.table8 [this.hbox9]));
			// Column 1 of row 0, beside label27.
			w119.LeftAttach = ((uint)(1));
			w119.RightAttach = ((uint)(2));
			w119.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table8.Gtk.Table+TableChild
			this.label27 = new global::Gtk.Label ();
			// The <tt> and <i> tags format this tooltip in monospace and italics.
			this.label27.TooltipMarkup = "Specifies the software component to perform the image decoding. Used by the <tt>imread</tt> function.\n\n<i>GDI+</i> - Uses Windows GDI+ (Microsoft or MONO's implementation)\n\n<i>GTK+</i> - Uses GTK+ (which eventually corresponds to libtiff, libjpeg, libpng, libppm etc.)\n";
			this.label27.WidthRequest = 0;
			this.label27.Name = "label27";
			this.label27.Xalign = 0F;
			this.label27.LabelProp = global::Mono.Unix.Catalog.GetString ("Default image codec provider");
			this.table8.Add (this.label27);
			global::Gtk.Table.TableChild w120 = ((global::Gtk.Table.TableChild)(this.table8 [this.label27]));
			w120.XOptions = ((global::Gtk.AttachOptions)(4));
			w120.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table8.Gtk.Table+TableChild
			this.label28 = new global::Gtk.Label ();
			this.label28.TooltipMarkup = "Specifies the software component to perform the image decoding. Used by the <tt>imread</tt> function.\n\n<i>GDI+</i> - Uses Windows GDI+ (Microsoft or MONO's implementation)\n\n<i>GTK+</i> - Uses GTK+ (which eventually corresponds to libtiff, libjpeg, libpng, libppm etc.)\n";
			this.label28.Name = "label28";
			this.label28.Xalign = 0F;
			// Row 2 caption, paired with the antialiasing combo.
			this.label28.LabelProp = global::Mono.Unix.Catalog.GetString ("OpenGL Antialiasing mode");
			this.table8.Add (this.label28);
			global::Gtk.Table.TableChild w121 = ((global::Gtk.Table.TableChild)(this.table8 [this.label28]));
			w121.TopAttach = ((uint)(2));
			w121.BottomAttach = ((uint)(3));
			w121.XOptions = ((global::Gtk.AttachOptions)(4));
			w121.YOptions = ((global::Gtk.AttachOptions)(4));
			// Table, alignment, expander: the same nesting as the two sections above.
			this.alignment2.Add (this.table8);
			this.expander11.Add (this.alignment2);
			this.GtkLabel47 = new global::Gtk.Label ();
			this.GtkLabel47.Name = "GtkLabel47";
			this.GtkLabel47.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>Image, video and rendering</b>");
			this.GtkLabel47.UseMarkup = true;
			this.GtkLabel47.UseUnderline = true;
			this.expander11.LabelWidget = this.GtkLabel47;
			this.vbox5.Add (this.expander11);
			global::Gtk.Box.BoxChild w123 = ((global::Gtk.Box.BoxChild)(this.vbox5 [this.expander11]));
			// Third and last section of the runtime page.
			w123.Position = 2;
			w123.Expand = false;
			w123.Fill = false;
			this.frame2.Add (this.vbox5);
			this.GtkLabel48 = new global::Gtk.Label ();
			this.GtkLabel48.Name = "GtkLabel48";
			// The italic page title is drawn as the frame's label. UseUnderline is not set here,
			// unlike the expander headings.
			this.GtkLabel48.LabelProp = global::Mono.Unix.Catalog.GetString ("<i>Runtime system settings (advanced)</i>");
			this.GtkLabel48.UseMarkup = true;
			this.frame2.LabelWidget = this.GtkLabel48;
			this.notebook.Add (this.frame2);
			global::Gtk.Notebook.NotebookChild w124 = ((global::Gtk.Notebook.NotebookChild)(this.notebook [this.frame2]));
			// Fourth page, index 3.
			w124.Position = 3;
			this.label18 = new global::Gtk.Label ();
			this.label18.Name = "label18";
			// Tab caption "Runtime".
			this.label18.LabelProp = global::Mono.Unix.Catalog.GetString ("Runtime");
			this.notebook.SetTabLabel (this.frame2, this.label18);
			this.label18.ShowAll ();
			// Container child notebook.Gtk.Notebook+NotebookChild
			this.vbox7 = new global::Gtk.VBox ();
			this.vbox7.Name = "vbox7";
			this.vbox7.Spacing = 6;
			this.vbox7.BorderWidth = ((uint)(2));
			// Container child vbox7.Gtk.Box+BoxChild
			this.expander7 = new global::Gtk.Expander (null);
			this.expander7.CanFocus = true;
			this.expander7.Name = "expander7";
			this.expander7.Expanded = true;
			this.expander7.Spacing = 5;
			this.expander7.BorderWidth = ((uint)(5));
			// Container child expander7.Gtk.Container+ContainerChild
			this.table4 = new global::Gtk.Table (((uint)(8)), ((uint)(2)), false);
			this.table4.Name = "table4";
			this.table4.RowSpacing = ((uint)(6));
			this.table4.ColumnSpacing = ((uint)(6));
			// Container child table4.Gtk.Table+TableChild
			this.chkCloseDisplayWindows = new global::Gtk.CheckButton ();
			this.chkCloseDisplayWindows.TooltipMarkup = "Breaks into the debugger when an error has occured (default=ON).";
			this.chkCloseDisplayWindows.CanFocus = true;
			this.chkCloseDisplayWindows.Name = "chkCloseDisplayWindows";
			this.chkCloseDisplayWindows.Label = global::Mono.Unix.Catalog.GetString ("Close display windows at the end of a debugging session");
			// Starts checked.
			this.chkCloseDisplayWindows.Active = true;
			this.chkCloseDisplayWindows.DrawIndicator = true;
			this.chkCloseDisplayWindows.UseUnderline = true;
			this.table4.Add (this.chkCloseDisplayWindows);
			global::Gtk.Table.TableChild w125 = ((global::Gtk.Table.TableChild)(this.table4 [this.chkCloseDisplayWindows]));
			// Row 7, the last row of the table.
			w125.TopAttach = ((uint)(7));
			w125.BottomAttach = ((uint)(8));
			// Only YOptions is changed on these check boxes, so horizontally they keep Expand|Fill
			// and stretch across the table.
			w125.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table4.Gtk.Table+TableChild
			this.chkDebugBreakonError = new global::Gtk.CheckButton ();
			this.chkDebugBreakonError.TooltipMarkup = "Breaks into the debugger when an error has occured (default=ON).";
			this.chkDebugBreakonError.CanFocus = true;
			this.chkDebugBreakonError.Name = "chkDebugBreakonError";
			this.chkDebugBreakonError.Label = global::Mono.Unix.Catalog.GetString ("Break on unhandled run-time errors");
			// Starts checked. The handled-error box below starts unchecked.
			this.chkDebugBreakonError.Active = true;
			this.chkDebugBreakonError.DrawIndicator = true;
			this.chkDebugBreakonError.UseUnderline = true;
			this.table4.Add (this.chkDebugBreakonError);
			global::Gtk.Table.TableChild w126 = ((global::Gtk.Table.TableChild)(this.table4 [this.chkDebugBreakonError]));
			// Row 5.
			w126.TopAttach = ((uint)(5));
			w126.BottomAttach = ((uint)(6));
			w126.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table4.Gtk.Table+TableChild
			this.chkDebugBreakonHandledError = new global::Gtk.CheckButton ();
			this.chkDebugBreakonHandledError.TooltipMarkup = "Breaks into the debugger when an error has occured (default=ON).";
			this.chkDebugBreakonHandledError.CanFocus = true;
			this.chkDebugBreakonHandledError.Name = "chkDebugBreakonHandledError";
			this.chkDebugBreakonHandledError.Label = global::Mono.Unix.Catalog.GetString ("Break on handled run-time errors");
			// No Active assignment, so this box starts unchecked.
			this.chkDebugBreakonHandledError.DrawIndicator = true;
			this.chkDebugBreakonHandledError.UseUnderline = true;
			this.table4.Add (this.chkDebugBreakonHandledError);
			global::Gtk.Table.TableChild w127 = ((global::Gtk.Table.TableChild)(this.table4 [this.chkDebugBreakonHandledError]));
			// Row 6, directly under the unhandled-error box.
			w127.TopAttach = ((uint)(6));
			w127.BottomAttach = ((uint)(7));
			w127.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table4.Gtk.Table+TableChild
			this.chkDebugEditAndContinue = new global::Gtk.CheckButton ();
			this.chkDebugEditAndContinue.TooltipMarkup = "If enabled, it is allowed to make changes to code during debugging (the debugger must be paused). When the program execution is continued, all modified code will be re-compiled. Note: EXPERIMENTAL FEATURE (default=OFF).";
			this.chkDebugEditAndContinue.CanFocus = true;
			this.chkDebugEditAndContinue.Name = "chkDebugEditAndContinue";
			// The '&' is drawn literally because a check button's Label is plain text, not markup.
			this.chkDebugEditAndContinue.Label = global::Mono.Unix.Catalog.GetString ("Allow interactive changes to debugged code (edit & continue)");
			// Starts checked in the widget tree built here.
			this.chkDebugEditAndContinue.Active = true;
			this.chkDebugEditAndContinue.DrawIndicator = true;
			this.chkDebugEditAndContinue.UseUnderline = true;
			this.table4.Add (this.chkDebugEditAndContinue);
			global::Gtk.Table.TableChild w128 = ((global::Gtk.Table.TableChild)(this.table4 [this.chkDebugEditAndContinue]));
			// No attach values change, so the box keeps row 0 from Add.
			w128.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table4.Gtk.Table+TableChild
			this.chkDebugIntermediateCode = new global::Gtk.CheckButton ();
			this.chkDebugIntermediateCode.TooltipMarkup = "Allows debugging of intermediate code (processed by or generated by the compiler). Default=OFF.";
			this.chkDebugIntermediateCode.CanFocus = true;
			this.chkDebugIntermediateCode.Name = "chkDebugIntermediateCode";
			// The label text ends with a space, which is drawn as part of it.
			this.chkDebugIntermediateCode.Label = global::Mono.Unix.Catalog.GetString ("Enable intermediate code debugging ");
			this.chkDebugIntermediateCode.Active = true;
			this.chkDebugIntermediateCode.DrawIndicator = true;
			this.chkDebugIntermediateCode.UseUnderline = true;
			this.table4.Add (this.chkDebugIntermediateCode);
			global::Gtk.Table.TableChild w129 = ((global::Gtk.Table.TableChild)(this.table4 [this.chkDebugIntermediateCode]));
			// Row 4.
			w129.TopAttach = ((uint)(4));
			w129.BottomAttach = ((uint)(5));
			w129.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table4.Gtk.Table+TableChild
			this.chkDebugKernelFunctionBreak = new global::Gtk.CheckButton ();
			this.chkDebugKernelFunctionBreak.TooltipMarkup = "If checked, breakpoints can be put inside device/kernel functions. Instead of launching the kernel function on the device (CPU or GPU), the kernel function will be emulated. This allows simple debugging of kernel functions, just like any other function.  Default=ON.";
			this.chkDebugKernelFunctionBreak.CanFocus = true;
			this.chkDebugKernelFunctionBreak.Name = "chkDebugKernelFunctionBreak";
			this.chkDebugKernelFunctionBreak.Label = global::Mono.Unix.Catalog.GetString ("Enable kernel/device function breakpoints (using device emulation)");
			// Starts checked.
			this.chkDebugKernelFunctionBreak.Active = true;
			this.chkDebugKernelFunctionBreak.DrawIndicator = true;
			this.chkDebugKernelFunctionBreak.UseUnderline = true;
			this.table4.Add (this.chkDebugKernelFunctionBreak);
			global::Gtk.Table.TableChild w130 = ((global::Gtk.Table.TableChild)(this.table4 [this.chkDebugKernelFunctionBreak]));
			// Row 1.
			w130.TopAttach = ((uint)(1));
			w130.BottomAttach = ((uint)(2));
			w130.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table4.Gtk.Table+TableChild
			this.chkDebugStepOverAutoGenCode = new global::Gtk.CheckButton ();
			this.chkDebugStepOverAutoGenCode.TooltipMarkup = "In debugging mode, avoid stepping into auto-generated code (otherwise the debugger could step at invisible code lines). Default=OFF.";
			this.chkDebugStepOverAutoGenCode.CanFocus = true;
			this.chkDebugStepOverAutoGenCode.Name = "chkDebugStepOverAutoGenCode";
			this.chkDebugStepOverAutoGenCode.Label = global::Mono.Unix.Catalog.GetString ("Step over auto-generated code");
			// No Active assignment, so it starts unchecked.
			this.chkDebugStepOverAutoGenCode.DrawIndicator = true;
			this.chkDebugStepOverAutoGenCode.UseUnderline = true;
			this.table4.Add (this.chkDebugStepOverAutoGenCode);
			global::Gtk.Table.TableChild w131 = ((global::Gtk.Table.TableChild)(this.table4 [this.chkDebugStepOverAutoGenCode]));
			// Row 3.
			w131.TopAttach = ((uint)(3));
			w131.BottomAttach = ((uint)(4));
			w131.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table4.Gtk.Table+TableChild
			this.chkLoadPTXBackground = new global::Gtk.CheckButton ();
			this.chkLoadPTXBackground.TooltipMarkup = "Load PTX modules in the background in order to show debugging information (like the number of registers, theoretical occupancy etc.)";
			this.chkLoadPTXBackground.CanFocus = true;
			this.chkLoadPTXBackground.Name = "chkLoadPTXBackground";
			this.chkLoadPTXBackground.Label = global::Mono.Unix.Catalog.GetString ("Show debug information for PTX modules");
			// Starts checked.
			this.chkLoadPTXBackground.Active = true;
			this.chkLoadPTXBackground.DrawIndicator = true;
			this.chkLoadPTXBackground.UseUnderline = true;
			this.table4.Add (this.chkLoadPTXBackground);
			global::Gtk.Table.TableChild w132 = ((global::Gtk.Table.TableChild)(this.table4 [this.chkLoadPTXBackground]));
			// Row 2.
			w132.TopAttach = ((uint)(2));
			w132.BottomAttach = ((uint)(3));
			w132.YOptions = ((global::Gtk.AttachOptions)(4));
			// The eight-row table becomes the first debugging expander's child.
			this.expander7.Add (this.table4);
			this.GtkLabel51 = new global::Gtk.Label ();
			this.GtkLabel51.Name = "GtkLabel51";
			this.GtkLabel51.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>General debugging settings</b>");
			this.GtkLabel51.UseMarkup = true;
			this.GtkLabel51.UseUnderline = true;
			this.expander7.LabelWidget = this.GtkLabel51;
			this.vbox7.Add (this.expander7);
			global::Gtk.Box.BoxChild w134 = ((global::Gtk.Box.BoxChild)(this.vbox7 [this.expander7]));
			// First section of the debugging page.
			w134.Position = 0;
			w134.Expand = false;
			w134.Fill = false;
			// Container child vbox7.Gtk.Box+BoxChild
			this.expander14 = new global::Gtk.Expander (null);
			this.expander14.CanFocus = true;
			this.expander14.Name = "expander14";
			this.expander14.Expanded = true;
			this.expander14.Spacing = 5;
			this.expander14.BorderWidth = ((uint)(5));
			// Container child expander14.Gtk.Container+ContainerChild
			this.table11 = new global::Gtk.Table (((uint)(1)), ((uint)(2)), false);
			this.table11.Name = "table11";
			this.table11.RowSpacing = ((uint)(6));
			this.table11.ColumnSpacing = ((uint)(6));
			// Container child table11.Gtk.Table+TableChild
			this.chkRDBUseLocalFileSystem = new global::Gtk.CheckButton ();
			this.chkRDBUseLocalFileSystem.TooltipMarkup = "When checked, functions like imread and fopen will redirect to the local file system instead of the remote file system";
			this.chkRDBUseLocalFileSystem.CanFocus = true;
			this.chkRDBUseLocalFileSystem.Name = "chkRDBUseLocalFileSystem";
			this.chkRDBUseLocalFileSystem.Label = global::Mono.Unix.Catalog.GetString ("Redirect library functions to the local file system");
			// Starts checked.
			this.chkRDBUseLocalFileSystem.Active = true;
			this.chkRDBUseLocalFileSystem.DrawIndicator = true;
			this.chkRDBUseLocalFileSystem.UseUnderline = true;
			this.table11.Add (this.chkRDBUseLocalFileSystem);
			global::Gtk.Table.TableChild w135 = ((global::Gtk.Table.TableChild)(this.table11 [this.chkRDBUseLocalFileSystem]));
			w135.YOptions = ((global::Gtk.AttachOptions)(4));
			// Single-box table into the remote-debugging expander.
			this.expander14.Add (this.table11);
			this.GtkLabel60 = new global::Gtk.Label ();
			this.GtkLabel60.Name = "GtkLabel60";
			this.GtkLabel60.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>Remote debugging settings</b>");
			this.GtkLabel60.UseMarkup = true;
			this.GtkLabel60.UseUnderline = true;
			this.expander14.LabelWidget = this.GtkLabel60;
			this.vbox7.Add (this.expander14);
			global::Gtk.Box.BoxChild w137 = ((global::Gtk.Box.BoxChild)(this.vbox7 [this.expander14]));
			// Second section.
			w137.Position = 1;
			w137.Expand = false;
			w137.Fill = false;
			// Container child vbox7.Gtk.Box+BoxChild
			this.expander10 = new global::Gtk.Expander (null);
			this.expander10.CanFocus = true;
			this.expander10.Name = "expander10";
			this.expander10.Expanded = true;
			this.expander10.Spacing = 5;
			this.expander10.BorderWidth = ((uint)(5));
			// Container child expander10.Gtk.Container+ContainerChild
			this.table7 = new global::Gtk.Table (((uint)(1)), ((uint)(2)), false);
			this.table7.Name = "table7";
			this.table7.RowSpacing = ((uint)(6));
			this.table7.ColumnSpacing = ((uint)(6));
			// Container child table7.Gtk.Table+TableChild
			this.chkWarningSwitchingDevices = new global::Gtk.CheckButton ();
			this.chkWarningSwitchingDevices.TooltipMarkup = "Shows a warning dialog box when switching between computation devices and terminating a debug session (erasing all variables).";
			this.chkWarningSwitchingDevices.CanFocus = true;
			this.chkWarningSwitchingDevices.Name = "chkWarningSwitchingDevices";
			this.chkWarningSwitchingDevices.Label = global::Mono.Unix.Catalog.GetString ("Show warning dialog box when switching between computation devices");
			// Starts checked.
			this.chkWarningSwitchingDevices.Active = true;
			this.chkWarningSwitchingDevices.DrawIndicator = true;
			this.chkWarningSwitchingDevices.UseUnderline = true;
			this.table7.Add (this.chkWarningSwitchingDevices);
			global::Gtk.Table.TableChild w138 = ((global::Gtk.Table.TableChild)(this.table7 [this.chkWarningSwitchingDevices]));
			w138.YOptions = ((global::Gtk.AttachOptions)(4));
			// Into the environment expander, the last section of the page.
			this.expander10.Add (this.table7);
			this.GtkLabel53 = new global::Gtk.Label ();
			this.GtkLabel53.Name = "GtkLabel53";
			this.GtkLabel53.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>Environment settings</b>");
			this.GtkLabel53.UseMarkup = true;
			this.GtkLabel53.UseUnderline = true;
			this.expander10.LabelWidget = this.GtkLabel53;
			this.vbox7.Add (this.expander10);
			global::Gtk.Box.BoxChild w140 = ((global::Gtk.Box.BoxChild)(this.vbox7 [this.expander10]));
			w140.Position = 2;
			w140.Expand = false;
			w140.Fill = false;
			// Adds the debugging page. Four pages precede it, so it becomes index 4.
			this.notebook.Add (this.vbox7);
			global::Gtk.Notebook.NotebookChild w141 = ((global::Gtk.Notebook.NotebookChild)(this.notebook [this.vbox7]));
			// Position 4 is the same index as the CurrentPage value assigned at the start of
			// Build.
			w141.Position = 4;
			this.label31 = new global::Gtk.Label ();
			this.label31.Name = "label31";
			// Tab caption "Debugging".
			this.label31.LabelProp = global::Mono.Unix.Catalog.GetString ("Debugging");
			this.notebook.SetTabLabel (this.vbox7, this.label31);
			this.label31.ShowAll ();
			// Container child notebook.Gtk.Notebook+NotebookChild
			this.vbox8 = new global::Gtk.VBox ();
			this.vbox8.Name = "vbox8";
			this.vbox8.Spacing = 6;
			this.vbox8.BorderWidth = ((uint)(2));
			// Container child vbox8.Gtk.Box+BoxChild
			this.expander12 = new global::Gtk.Expander (null);
			this.expander12.CanFocus = true;
			this.expander12.Name = "expander12";
			this.expander12.Expanded = true;
			this.expander12.Spacing = 4;
			this.expander12.BorderWidth = ((uint)(4));
			// Container child expander12.Gtk.Container+ContainerChild
			this.table9 = new global::Gtk.Table (((uint)(4)), ((uint)(2)), false);
			this.table9.Name = "table9";
			this.table9.RowSpacing = ((uint)(6));
			this.table9.ColumnSpacing = ((uint)(6));
			// Container child table9.Gtk.Table+TableChild
			this.chkEnableCUPTI = new global::Gtk.CheckButton ();
			this.chkEnableCUPTI.TooltipMarkup = "When checked, profiling information for NVIDIA GPUs will be obtained directly from the NVIDIA Profiling Tool Interface (CUPTI). This gives the same results (in particular, timing accuracy) as when using NVIDIA\'s VisualProfiler or nSight profiling tools.";
			this.chkEnableCUPTI.CanFocus = true;
			this.chkEnableCUPTI.Name = "chkEnableCUPTI";
			this.chkEnableCUPTI.Label = global::Mono.Unix.Catalog.GetString ("Use NVIDIA CUDA Profiling Tools");
			// No Active assignment, so it starts unchecked. The device-metrics box below starts
			// unchecked too.
			this.chkEnableCUPTI.DrawIndicator = true;
			this.chkEnableCUPTI.UseUnderline = true;
			this.table9.Add (this.chkEnableCUPTI);
			global::Gtk.Table.TableChild w142 = ((global::Gtk.Table.TableChild)(this.table9 [this.chkEnableCUPTI]));
			// Stays at row 0, column 0. Horizontally it keeps Expand|Fill.
			w142.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table9.Gtk.Table+TableChild
			this.chkProfileDeviceMetrics = new global::Gtk.CheckButton ();
			this.chkProfileDeviceMetrics.TooltipMarkup = "When checked, profiling information for NVIDIA GPUs will be obtained directly from the NVIDIA Profiling Tool Interface (CUPTI). This gives the same results (in particular, timing accuracy) as when using NVIDIA\'s VisualProfiler or nSight profiling tools.";
			this.chkProfileDeviceMetrics.CanFocus = true;
			this.chkProfileDeviceMetrics.Name = "chkProfileDeviceMetrics";
			this.chkProfileDeviceMetrics.Label = global::Mono.Unix.Catalog.GetString ("Profile global device metrics ");
			this.chkProfileDeviceMetrics.DrawIndicator = true;
			this.chkProfileDeviceMetrics.UseUnderline = true;
			this.table9.Add (this.chkProfileDeviceMetrics);
			global::Gtk.Table.TableChild w143 = ((global::Gtk.Table.TableChild)(this.table9 [this.chkProfileDeviceMetrics]));
			// Row 1, under the first box.
			w143.TopAttach = ((uint)(1));
			w143.BottomAttach = ((uint)(2));
			w143.YOptions = ((global::Gtk.AttachOptions)(4));
			// Container child table9.Gtk.Table+TableChild
			this.tvProfileGlobalDeviceMetrics = new global::Gtk.ScrolledWindow ();
			this.tvProfileGlobalDeviceMetrics.Name = "tvProfileGlobalDeviceMetrics";
			// The value 2 of Gtk.PolicyType is Never, so this scrolled window never shows a
			// horizontal scrollbar; only vertical scrolling is available.
			this.tvProfileGlobalDeviceMetrics.HscrollbarPolicy = ((global::Gtk.PolicyType)(2));
			// Shadow type 1 (In) draws a sunken frame, like the module search path list.
			this.tvProfileGlobalDeviceMetrics.ShadowType = ((global::Gtk.ShadowType)(1));
			// Container child tvProfileGlobalDeviceMetrics.Gtk.Container+ContainerChild
			this.treeview1 = new global::Gtk.TreeView ();
			this.treeview1.CanFocus = true;
			this.treeview1.Name = "treeview1";
			this.tvProfileGlobalDeviceMetrics.Add (this.treeview1);
			this.table9.Add (this.tvProfileGlobalDeviceMetrics);
			global::Gtk.Table.TableChild w145 = ((global::Gtk.Table.TableChild)(this.table9 [this.tvProfileGlobalDeviceMetrics]));
			w145.TopAttach = ((uint)(2));
			w145.BottomAttach = ((uint)(3));
			// Only XPadding is changed, by 20 pixels, which indents the list under the check
			// boxes. Both attach options keep Expand|Fill, so the list takes the table's spare
			// space.
			w145.XPadding = ((uint)(20));
			this.expander12.Add (this.table9);
			this.GtkLabel56 = new global::Gtk.Label ();
			this.GtkLabel56.Name = "GtkLabel56";
			this.GtkLabel56.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>Tools</b>");
			this.GtkLabel56.UseMarkup = true;
			this.GtkLabel56.UseUnderline = true;
			this.expander12.LabelWidget = this.GtkLabel56;
			this.vbox8.Add (this.expander12);
			global::Gtk.Box.BoxChild w147 = ((global::Gtk.Box.BoxChild)(this.vbox8 [this.expander12]));
			// Only Position is set. Expand and Fill stay on, so unlike the other pages' sections
			// this expander grows to take the page's spare height.
			w147.Position = 0;
			// Container child vbox8.Gtk.Box+BoxChild
			this.eventboxProfilingWarning = new global::Gtk.EventBox ();
			// The EventBox wraps label36.
			this.eventboxProfilingWarning.Name = "eventboxProfilingWarning";
			// Container child eventboxProfilingWarning.Gtk.Container+ContainerChild
			this.label36 = new global::Gtk.Label ();
			this.label36.Name = "label36";
			// Xpad 8 adds 8 pixels on each side of the text. Xalign 0 aligns it to the left.
			this.label36.Xpad = 8;
			this.label36.Xalign = 0F;
			this.label36.LabelProp = global::Mono.Unix.Catalog.GetString ("Note: when enabling NVIDIA CUDA Profiling Tools and a recent NVIDIA driver is installed (nov 2018 or newer), administrative privileges need to be granted in order to have access to the performance counters. For more details, see <u>https://developer.nvidia.com/nvidia-development-tools-solutions-ERR_NVGPUCTRPERM-permission-issue-performance-counters</u>.");
			// UseMarkup renders the underlined reference at the end of the note.
			this.label36.UseMarkup = true;
			// Wrap breaks the long note into lines that fit the page width instead of widening the
			// dialog.
			this.label36.Wrap = true;
			this.eventboxProfilingWarning.Add (this.label36);
			this.vbox8.Add (this.eventboxProfilingWarning);
			global::Gtk.Box.BoxChild w149 = ((global::Gtk.Box.BoxChild)(this.vbox8 [this.eventboxProfilingWarning]));
			// Position 1 puts the note below the tools section. Expand and Fill are off and
			// Padding adds 6 pixels above and below.
			w149.Position = 1;
			w149.Expand = false;
			w149.Fill = false;
			w149.Padding = ((uint)(6));
			this.notebook.Add (this.vbox8);
			global::Gtk.Notebook.NotebookChild w150 = ((global::Gtk.Notebook.NotebookChild)(this.notebook [this.vbox8]));
			// Sixth and last page, index 5.
			w150.Position = 5;
			this.label35 = new global::Gtk.Label ();
			this.label35.Name = "label35";
			// Tab caption "Profiling".
			this.label35.LabelProp = global::Mono.Unix.Catalog.GetString ("Profiling");
			this.notebook.SetTabLabel (this.vbox8, this.label35);
			this.label35.ShowAll ();
			// Adds the finished notebook to the dialog's VBox. Add's default expand and fill let
			// it take all the height above the action area.
			w1.Add (this.notebook);
			global::Gtk.Box.BoxChild w151 = ((global::Gtk.Box.BoxChild)(w1 [this.notebook]));
			// Position 0 places the notebook first in the dialog's VBox.
			w151.Position = 0;
			// Internal child Quasar.Redshift.GUI.Dialogs.ProgramSettings.ActionArea
			global::Gtk.HButtonBox w152 = this.ActionArea;
			w152.Name = "dialog1_ActionArea";
			// 10 pixels between the buttons and a 5-pixel border around the row.
			w152.Spacing = 10;
			w152.BorderWidth = ((uint)(5));
			// The value 4 of Gtk.ButtonBoxStyle is End, which packs the buttons toward the right
			// end of the row.
			w152.LayoutStyle = ((global::Gtk.ButtonBoxStyle)(4));
			// Container child dialog1_ActionArea.Gtk.ButtonBox+ButtonBoxChild
			this.buttonCancel = new global::Gtk.Button ();
			// CanDefault allows the button to become the dialog's default button.
			this.buttonCancel.CanDefault = true;
			this.buttonCancel.CanFocus = true;
			this.buttonCancel.Name = "buttonCancel";
			// UseStock true makes "gtk-cancel" a stock ID rather than visible text: the stock item
			// supplies the label and icon. That is why this label is not passed through
			// Catalog.GetString.
			this.buttonCancel.UseStock = true;
			this.buttonCancel.UseUnderline = true;
			this.buttonCancel.Label = "gtk-cancel";
			// Adds the button to the action area with response ID -6, Gtk.ResponseType.Cancel. A
			// click emits the dialog's Response signal with -6, which is also what Run returns.
			this.AddActionWidget (this.buttonCancel, -6);
			global::Gtk.ButtonBox.ButtonBoxChild w153 = ((global::Gtk.ButtonBox.ButtonBoxChild)(w152 [this.buttonCancel]));
			// Position is not set, so Cancel keeps the first slot it got when it was added.
			w153.Expand = false;
			w153.Fill = false;
			// Container child dialog1_ActionArea.Gtk.ButtonBox+ButtonBoxChild
			this.buttonOk = new global::Gtk.Button ();
			this.buttonOk.CanDefault = true;
			this.buttonOk.CanFocus = true;
			this.buttonOk.Name = "buttonOk";
			this.buttonOk.UseStock = true;
			this.buttonOk.UseUnderline = true;
			// Stock ID "gtk-ok", again resolved through the stock item rather than the catalog.
			this.buttonOk.Label = "gtk-ok";
			// Response ID -5 is Gtk.ResponseType.Ok, so clicking OK emits Response with -5.
			this.AddActionWidget (this.buttonOk, -5);
			global::Gtk.ButtonBox.ButtonBoxChild w154 = ((global::Gtk.ButtonBox.ButtonBoxChild)(w152 [this.buttonOk]));
			// Position 1 puts OK after Cancel. With the End layout, OK is the rightmost button.
			w154.Position = 1;
			w154.Expand = false;
			w154.Fill = false;
			// Child is the dialog's VBox, so ShowAll recursively shows the notebook, every page
			// and the buttons built above.
			if ((this.Child != null)) {
				this.Child.ShowAll ();
			}
			// 610 by 723 pixels is the size the window asks for when it first appears.
			this.DefaultWidth = 610;
			this.DefaultHeight = 723;
			// Must follow ShowAll. In the opposite order ShowAll would show label33 again.
			this.label33.Hide ();
			// ShowAll was called on the child, not on the dialog, so the dialog window still needs
			// its own Show. Running Build therefore makes the dialog visible right away.
			this.Show ();
		}
	}
}
