/*
 * Implements a modal dialog that compares profiler results across computation devices, either by
 * profiling the active document once per chosen device or by loading existing profile files. The
 * constructor calls Build to create the widgets, then wires the file pickers and the device table.
 * A static array of four device settings is shared by reference with the table rows, so cell edits
 * change it directly and it persists across dialog instances. OnResponse stores the chosen file
 * names and profiling type in static fields on Ok, and Commit reads those fields, so callers must
 * run the dialog to an Ok response before calling Commit. Commit either hands the files to the
 * profiler pad or switches the debugger to each active device, runs the profile and restores the
 * previous device and precision afterwards.
 */
using System;
using System.Linq;

using Gtk;
using Mono.Unix;

using Quasar;
using Quasar.Computations;
using Quasar.Profiler;
using Quasar.Redshift.Core;
using Quasar.Redshift.GUI.Pads;
using Quasar.Redshift.QuasarLink;
using Quasar.Spectroscope;
using Quasar.TypeSystem;

namespace Quasar.Redshift.GUI.Dialogs
{
	/// <summary>
	/// Provides facilities to setup and run
	/// profiling sessions on multiple devices
	/// for comparison.
	/// 
	/// </summary>
	/// <page>Developing_Redshift_IDE_Plugins_Dialogs_ProfileComparisonDialog</page>
	public class ProfileComparisonDialog : Gtk.Dialog
	{

		#region Members

		/// <summary>
		/// The file names of the profiles to compare
		/// in the order in which they appear in the GUI
		/// (top to bottom)
		/// 
		/// </summary>
		private static string[] selectedFileNames = new string[] { };
		/// <summary>
		/// The profiling type that is selected.
		/// 
		/// </summary>
		private static ProfilingTypes selectedProfilingType;

		/// <summary>
		/// Contains grouped GUI elements to facilitate
		/// synchronous looping.
		/// 
		/// </summary>
		protected Gtk.ComboBoxEntry[] cmbProfile;
		/// <summary>
		/// Contains grouped GUI elements to facilitate
		/// synchronous looping.
		/// 
		/// </summary>
		protected Gtk.Button[] btBrowse;

		/// <summary>
		/// The document to compare the profiles
		/// for.
		/// 
		/// </summary>
		protected Document document;

		/// <summary>
		/// Widgets created by Build; the constructor and Commit use them only after Build has run.
		/// </summary>
		private Gtk.VBox vbox2;
		private Gtk.Notebook notebook;
		private Gtk.HBox hbox3;
		private Gtk.ScrolledWindow GtkScrolledWindow2;
		private Gtk.NodeView nodeView;
		private Gtk.Frame frame1;
		private Gtk.Alignment GtkAlignment2;
		private Gtk.VBox vbox4;
		private Gtk.RadioButton rbPerformanceProfiling;
		private Gtk.RadioButton rbAccuracyProfiling;
		private Gtk.Label GtkLabel8;
		private Gtk.Label label2;
		private Gtk.Table table2;
		private Gtk.Button btBrowse1;
		private Gtk.Button btBrowse2;
		private Gtk.Button btBrowse3;
		private Gtk.ComboBoxEntry cmbProfile1;
		private Gtk.ComboBoxEntry cmbProfile2;
		private Gtk.ComboBoxEntry cmbProfile3;
		private Gtk.Label label7;
		private Gtk.Label label8;
		private Gtk.Label label9;
		private Gtk.Label label1;
		private Gtk.HBox progressBox;
		private Gtk.Label label3;
		private Gtk.VBox vbox3;
		private Gtk.ProgressBar overallProgress;
		private Gtk.ProgressBar detailedProgress;
		private Gtk.Button buttonCancel;
		private Gtk.Button buttonOk;

		#endregion

		#region Construction

		#region RunNewComparisonRecord

		/// <summary>
		/// This class is used to save user settings
		/// for new device comparison runs.
		/// 
		/// </summary>
		private class DeviceProfileSetting
		{
			/// <summary>
			/// True when the row takes part in a new run; Commit counts only rows with this flag
			/// set.
			/// </summary>
			public bool active;
			public ComputationDeviceInfo computationDeviceInfo;
			public PrecisionInfo precisionInfo;
			public bool concurrentKernelExecution;
		}
		/// <summary>
		/// Gtk.NodeStore node to be used with NodeView.
		/// 
		/// </summary>
		[Gtk.TreeNode(ListOnly = true)]
		private class ComparisonNode : Gtk.TreeNode
		{
			/// <summary>
			/// Exposes the setting as model column 0, which every cell data function and edit
			/// handler reads with GetValue(iter, 0).
			/// </summary>
			[TreeNodeValue(Column = 0)]
			public DeviceProfileSetting setting;
		}
		/// <summary>
		/// Created once with four entries and then kept for the whole process, so device choices
		/// made in one dialog reappear in the next.
		/// </summary>
		private static DeviceProfileSetting[] selectedProfileSettings;

		#endregion

		#region EnumerationTypes

		/// <summary>
		/// Used to select the desired profiling
		/// type.
		/// 
		/// </summary>
		public enum ProfilingTypes
		{
			/// <summary>
			/// Performance profiling.
			/// 
			/// </summary>
			Performance,
			/// <summary>
			/// Accuracy profiling (needs exactly two devices).
			/// 
			/// </summary>
			Accuracy
		}

		#endregion

		#region Constructor

		/// <summary>
		/// The constructor argument overwrites the static profiling type, so the radio buttons
		/// always start from the caller's value rather than from the last Ok response.
		/// </summary>
		public ProfileComparisonDialog (ProfilingTypes profilingType = ProfilingTypes.Performance)
		{
			// Must come first, because the arrays below and every handler use widgets that Build
			// creates.
			this.Build();

			selectedProfilingType = profilingType;

			Icon = RedshiftCore.Resources.GetIcon ("Icon.Profile.Compare.png");

			// Index i of these two arrays refers to the same row of the compare-existing-profiles
			// table, so one loop can handle both.
			cmbProfile = new Gtk.ComboBoxEntry[] { cmbProfile1, cmbProfile2, cmbProfile3 };
			btBrowse = new Gtk.Button[] { btBrowse1, btBrowse2, btBrowse3 };

			FileFilter profileFilesFilter = new FileFilter ();
			profileFilesFilter.AddPattern ("*.qprof");
			profileFilesFilter.Name = Catalog.GetString ("Quasar profiler files (*.qprof)");
			FileFilter accuracyFilesFilter = new FileFilter ();
			accuracyFilesFilter.AddPattern ("*.qacc");
			accuracyFilesFilter.Name = Catalog.GetString ("Quasar accuracy profiling files (*.qacc)");
			FileFilter[] filters = new FileFilter[] { profileFilesFilter, accuracyFilesFilter };

			foreach (Gtk.Button bt in btBrowse)
			{
				// Declared inside the loop so that each Clicked handler captures its own row
				// index.
				int index = Array.IndexOf (btBrowse, bt);

				// Saved names were compacted when they were stored, so they fill rows from the
				// top: if rows 1 and 3 were set last time, row 1 gets the first name and row 2
				// gets the second.
				cmbProfile[index].Entry.Text = index < selectedFileNames.Length ? selectedFileNames[index] : string.Empty;

				btBrowse[index].Clicked += delegate
				{
					string filePath = cmbProfile[index].ActiveText;
					// The current entry text is passed by ref as the starting path, and the entry
					// is updated only when the file dialog reports a choice.
					if (RedshiftCore.System.ShowOpenFileDialog ("Browse file", filters, ".qprof", ref filePath))
					{
						cmbProfile[index].Entry.Text = filePath;
					}
				};
			}

			document = RedshiftCore.Workspace.ActiveDocument;
			// The title suffix is added only when a document is open; Commit later uses this
			// document's file name in the run command.
			if (document != null)
			{
				this.Title += string.Format (" - [{0}]", document.ShortFilename);
			}

			#region Setting up NodeView TreeModel

			// setting up the liststore for computation devices
			ListStore deviceList = new ListStore (new Type[] { typeof (string) });
			// Devices with the Debug target are left out of the selectable list, but they can
			// still be the default device at index 0 of the settings.
			foreach (ComputationDeviceInfo info in RedshiftCore.Debugger.ComputationDevices)
			{
				if (info.target == Quasar.ModuleTargets.Debug)
					continue;

				// The combo list holds formatted names only; the edit handler maps a chosen name
				// back to a device by formatting each device and comparing.
				deviceList.AppendValues (FormatDeviceName (info));
			}

			// setting up the liststore for precision options
			ListStore precisionList = new ListStore (new Type[] { typeof (string) });
			foreach (PrecisionInfo info in RedshiftCore.Debugger.PrecisionInfo)
			{
				precisionList.AppendValues (info.shortName);
			}

			// The node type must be registered before AddNode is called below.
			GtkWorkarounds.SetNodeViewStore (nodeView, typeof (ComparisonNode));

			// the coulumns to display treemodel data
			var computationDeviceSelector = GtkExtensions.NewColumn (Catalog.GetString("Computation device"), 240);
			var toggleRenderer = new CellRendererToggle ();
			toggleRenderer.Mode = CellRendererMode.Activatable;
			computationDeviceSelector.PackStart (toggleRenderer, false);
			// Reads the row's setting object through column 0 on every repaint, so the cell always
			// shows the current field values.
			computationDeviceSelector.SetCellDataFunc (toggleRenderer, delegate(CellLayout column, CellRenderer cell, TreeModel model, TreeIter iter) 
			{
				DeviceProfileSetting profileSetting = (DeviceProfileSetting)model.GetValue (iter, 0);
				toggleRenderer.Active = profileSetting.active;
			});
			toggleRenderer.Toggled += delegate(object o, ToggledArgs args)
			{
				TreeIter iter;
				// The toggle handler can only clear the active flag; a row becomes active only
				// when a device is chosen in the combo cell.
				if (nodeView.Model.GetIter (out iter, new TreePath (args.Path)))
				{
					DeviceProfileSetting profileSetting = (DeviceProfileSetting)nodeView.Model.GetValue (iter, 0);
					if (profileSetting.active)
						profileSetting.active = false;
				}
			};
			var deviceRenderer = new CellRendererCombo ();
			deviceRenderer.HasEntry = false;
			deviceRenderer.Editable = true;
			deviceRenderer.Model = deviceList;
			deviceRenderer.TextColumn = 0;
			computationDeviceSelector.PackStart (deviceRenderer, true);
			computationDeviceSelector.SetCellDataFunc (deviceRenderer, delegate(CellLayout column, CellRenderer cell, TreeModel model, TreeIter iter) 
			{
				DeviceProfileSetting profileSetting = (DeviceProfileSetting)model.GetValue (iter, 0);
				// Inactive rows show "---" instead of the stored device, even though a default
				// device is kept.
				deviceRenderer.Text = profileSetting.active ? FormatDeviceName (profileSetting.computationDeviceInfo) : "---";
			});
			deviceRenderer.Edited += delegate(object o, EditedArgs args)
			{
				TreeIter iter;
				if (nodeView.Model.GetIter (out iter, new TreePath (args.Path)))
				{
					DeviceProfileSetting profileSetting = (DeviceProfileSetting)nodeView.Model.GetValue (iter, 0);
					// Reverse lookup through FormatDeviceName: it picks the first device whose
					// formatted name equals the chosen text, so two devices with identical
					// formatted names cannot be told apart.
					profileSetting.computationDeviceInfo = RedshiftCore.Debugger.ComputationDevices.Where (p => args.NewText == FormatDeviceName (p)).FirstOrDefault ();
					// Choosing a device is the only place that sets the row active.
					profileSetting.active = true;

					// Redraws the row so the toggle cell in the same column picks up the new
					// active state.
					nodeView.QueueDraw ();
				}
			};
			var precisionSelector = GtkExtensions.NewColumn (Catalog.GetString("Precision"), 80);
			var precisionRenderer = new CellRendererCombo ();
			precisionRenderer.HasEntry = false;
			precisionRenderer.Editable = true;
			precisionRenderer.Model = precisionList;
			precisionRenderer.TextColumn = 0;
			precisionSelector.PackStart (precisionRenderer, true);
			precisionSelector.SetCellDataFunc (precisionRenderer, delegate(CellLayout column, CellRenderer cell, TreeModel model, TreeIter iter) 
			{
				DeviceProfileSetting profileSetting = (DeviceProfileSetting)model.GetValue (iter, 0);
				precisionRenderer.Text = profileSetting.precisionInfo.shortName;
			});
			precisionRenderer.Edited += delegate(object o, EditedArgs args)
			{
				TreeIter iter;
				if (nodeView.Model.GetIter (out iter, new TreePath (args.Path)))
				{
					DeviceProfileSetting profileSetting = (DeviceProfileSetting)nodeView.Model.GetValue (iter, 0);
					// Looks up the precision by short name, taking the first match in the
					// debugger's list.
					profileSetting.precisionInfo = RedshiftCore.Debugger.PrecisionInfo.Where (p => p.shortName == args.NewText).FirstOrDefault ();
				}
			};
			var concurrentExecutionCol = GtkExtensions.NewColumn (Catalog.GetString("Concurrent kernel execution"), 80);
			var concurrentToggleRenderer = new CellRendererToggle ();
			concurrentToggleRenderer.Mode = CellRendererMode.Activatable;
			concurrentExecutionCol.PackStart (concurrentToggleRenderer, false);
			concurrentExecutionCol.SetCellDataFunc (concurrentToggleRenderer, delegate(CellLayout column, CellRenderer cell, TreeModel model, TreeIter iter) 
			{
				DeviceProfileSetting profileSetting = (DeviceProfileSetting)model.GetValue (iter, 0);
				concurrentToggleRenderer.Active = profileSetting.concurrentKernelExecution;
			});
			concurrentToggleRenderer.Toggled += delegate(object o, ToggledArgs args)
			{
				TreeIter iter;
				if (nodeView.Model.GetIter (out iter, new TreePath (args.Path)))
				{
					DeviceProfileSetting profileSetting = (DeviceProfileSetting)nodeView.Model.GetValue (iter, 0);
					// Unlike the active toggle, this one flips the value both ways.
					profileSetting.concurrentKernelExecution = !profileSetting.concurrentKernelExecution;
				}
			};

			nodeView.AppendColumn (computationDeviceSelector);
			nodeView.AppendColumn (precisionSelector);
			nodeView.AppendColumn (concurrentExecutionCol);

			// building records
			if (selectedProfileSettings == null)
			{
				// default values
				selectedProfileSettings = new DeviceProfileSetting[4];
				// Defaults need at least one computation device and one precision entry, because
				// index 0 of both lists is read here.
				for (int i = 0; i < selectedProfileSettings.Length; i++)
				{
					selectedProfileSettings[i] = new DeviceProfileSetting {
						active = false,
						computationDeviceInfo = RedshiftCore.Debugger.ComputationDevices[0],
						precisionInfo = RedshiftCore.Debugger.PrecisionInfo[0],
						concurrentKernelExecution = false
					};
				}
			}

			// Each node wraps the same setting object that lives in the static array, which is how
			// table edits reach Commit.
			foreach (var setting in selectedProfileSettings)
			{
				nodeView.NodeStore.AddNode (new ComparisonNode { setting = setting });
			}

			#endregion

			// Both buttons share one group, so setting one active clears the other.
			rbPerformanceProfiling.Active = selectedProfilingType == ProfilingTypes.Performance;
			rbAccuracyProfiling.Active = selectedProfilingType == ProfilingTypes.Accuracy;
		}

		#endregion

		#region Layout

		/// <summary>
		/// Builds the widget tree: a notebook with a run-new-comparison page and a
		/// compare-existing-profiles page, a progress area that starts hidden, and Cancel and Ok
		/// buttons.
		/// </summary>
		protected virtual void Build ()
		{
			Stetic.Gui.Initialize (this);
			Name = "Quasar.Redshift.GUI.Dialogs.ProfileComparisonDialog";
			Title = Catalog.GetString ("Profile comparison");
			TypeHint = Gdk.WindowTypeHint.Dialog;
			WindowPosition = Gtk.WindowPosition.CenterAlways;
			Modal = true;

			Gtk.VBox dialogVBox = this.VBox;
			dialogVBox.Name = "dialog1_VBox";
			dialogVBox.BorderWidth = 2;

			vbox2 = new Gtk.VBox ();
			vbox2.Name = "vbox2";
			vbox2.Spacing = 6;

			notebook = new Gtk.Notebook ();
			notebook.CanFocus = true;
			notebook.Name = "notebook";
			// Page 0 is the run-new-comparison page; Commit treats page 1 as
			// compare-existing-profiles mode.
			notebook.CurrentPage = 0;

			// page: run new comparison
			hbox3 = new Gtk.HBox ();
			hbox3.Name = "hbox3";
			hbox3.Spacing = 6;
			hbox3.BorderWidth = 6;

			GtkScrolledWindow2 = new Gtk.ScrolledWindow ();
			GtkScrolledWindow2.Name = "GtkScrolledWindow2";
			GtkScrolledWindow2.HscrollbarPolicy = Gtk.PolicyType.Never;
			GtkScrolledWindow2.ShadowType = Gtk.ShadowType.In;

			nodeView = new Gtk.NodeView ();
			nodeView.CanFocus = true;
			nodeView.Name = "nodeView";
			GtkScrolledWindow2.Add (nodeView);
			hbox3.Add (GtkScrolledWindow2);
			Gtk.Box.BoxChild scrolledWindowChild = (Gtk.Box.BoxChild)hbox3[GtkScrolledWindow2];
			scrolledWindowChild.Position = 0;

			frame1 = new Gtk.Frame ();
			frame1.Name = "frame1";

			GtkAlignment2 = new Gtk.Alignment (0f, 0f, 1f, 1f);
			GtkAlignment2.Name = "GtkAlignment2";
			GtkAlignment2.LeftPadding = 12;

			vbox4 = new Gtk.VBox ();
			vbox4.Name = "vbox4";
			vbox4.Spacing = 6;
			vbox4.BorderWidth = 6;

			rbPerformanceProfiling = new Gtk.RadioButton (Catalog.GetString ("Performance profiling"));
			rbPerformanceProfiling.CanFocus = true;
			rbPerformanceProfiling.Name = "rbPerformanceProfiling";
			rbPerformanceProfiling.DrawIndicator = true;
			rbPerformanceProfiling.UseUnderline = true;
			// Starting from an empty list creates a new radio group; the accuracy button joins it
			// below.
			rbPerformanceProfiling.Group = new GLib.SList (IntPtr.Zero);
			vbox4.Add (rbPerformanceProfiling);
			Gtk.Box.BoxChild performanceChild = (Gtk.Box.BoxChild)vbox4[rbPerformanceProfiling];
			performanceChild.Position = 0;
			performanceChild.Expand = false;
			performanceChild.Fill = false;

			rbAccuracyProfiling = new Gtk.RadioButton (Catalog.GetString ("Accuracy profiling"));
			rbAccuracyProfiling.CanFocus = true;
			rbAccuracyProfiling.Name = "rbAccuracyProfiling";
			rbAccuracyProfiling.DrawIndicator = true;
			rbAccuracyProfiling.UseUnderline = true;
			rbAccuracyProfiling.Group = rbPerformanceProfiling.Group;
			vbox4.Add (rbAccuracyProfiling);
			Gtk.Box.BoxChild accuracyChild = (Gtk.Box.BoxChild)vbox4[rbAccuracyProfiling];
			accuracyChild.Position = 1;
			accuracyChild.Expand = false;
			accuracyChild.Fill = false;

			GtkAlignment2.Add (vbox4);
			frame1.Add (GtkAlignment2);

			GtkLabel8 = new Gtk.Label ();
			GtkLabel8.Name = "GtkLabel8";
			GtkLabel8.LabelProp = Catalog.GetString ("<b>Select profiling type</b>");
			GtkLabel8.UseMarkup = true;
			frame1.LabelWidget = GtkLabel8;
			hbox3.Add (frame1);
			Gtk.Box.BoxChild frameChild = (Gtk.Box.BoxChild)hbox3[frame1];
			frameChild.Position = 1;
			frameChild.Expand = false;
			frameChild.Fill = false;

			notebook.Add (hbox3);

			label2 = new Gtk.Label ();
			label2.Name = "label2";
			label2.LabelProp = Catalog.GetString ("Run new comparison");
			notebook.SetTabLabel (hbox3, label2);
			label2.ShowAll ();

			// page: compare existing profiles
			table2 = new Gtk.Table (4, 3, false);
			table2.Name = "table2";
			table2.RowSpacing = 12;
			table2.ColumnSpacing = 6;
			table2.BorderWidth = 10;

			btBrowse1 = new Gtk.Button ();
			btBrowse1.CanFocus = true;
			btBrowse1.Name = "btBrowse1";
			btBrowse1.UseUnderline = true;
			btBrowse1.Label = Catalog.GetString ("Browse...");
			table2.Add (btBrowse1);
			Gtk.Table.TableChild browse1Child = (Gtk.Table.TableChild)table2[btBrowse1];
			browse1Child.LeftAttach = 2;
			browse1Child.RightAttach = 3;
			browse1Child.XOptions = Gtk.AttachOptions.Fill;
			browse1Child.YOptions = Gtk.AttachOptions.Fill;

			btBrowse2 = new Gtk.Button ();
			btBrowse2.CanFocus = true;
			btBrowse2.Name = "btBrowse2";
			btBrowse2.UseUnderline = true;
			btBrowse2.Label = Catalog.GetString ("Browse...");
			table2.Add (btBrowse2);
			Gtk.Table.TableChild browse2Child = (Gtk.Table.TableChild)table2[btBrowse2];
			browse2Child.TopAttach = 1;
			browse2Child.BottomAttach = 2;
			browse2Child.LeftAttach = 2;
			browse2Child.RightAttach = 3;
			browse2Child.XOptions = Gtk.AttachOptions.Fill;
			browse2Child.YOptions = Gtk.AttachOptions.Fill;

			btBrowse3 = new Gtk.Button ();
			btBrowse3.CanFocus = true;
			btBrowse3.Name = "btBrowse3";
			btBrowse3.UseUnderline = true;
			btBrowse3.Label = Catalog.GetString ("Browse...");
			table2.Add (btBrowse3);
			Gtk.Table.TableChild browse3Child = (Gtk.Table.TableChild)table2[btBrowse3];
			browse3Child.TopAttach = 2;
			browse3Child.BottomAttach = 3;
			browse3Child.LeftAttach = 2;
			browse3Child.RightAttach = 3;
			browse3Child.XOptions = Gtk.AttachOptions.Fill;
			browse3Child.YOptions = Gtk.AttachOptions.Fill;

			cmbProfile1 = Gtk.ComboBoxEntry.NewText ();
			cmbProfile1.Name = "cmbProfile1";
			table2.Add (cmbProfile1);
			Gtk.Table.TableChild profile1Child = (Gtk.Table.TableChild)table2[cmbProfile1];
			profile1Child.LeftAttach = 1;
			profile1Child.RightAttach = 2;
			profile1Child.YOptions = Gtk.AttachOptions.Fill;

			cmbProfile2 = Gtk.ComboBoxEntry.NewText ();
			cmbProfile2.Name = "cmbProfile2";
			table2.Add (cmbProfile2);
			Gtk.Table.TableChild profile2Child = (Gtk.Table.TableChild)table2[cmbProfile2];
			profile2Child.TopAttach = 1;
			profile2Child.BottomAttach = 2;
			profile2Child.LeftAttach = 1;
			profile2Child.RightAttach = 2;
			profile2Child.XOptions = Gtk.AttachOptions.Fill;
			profile2Child.YOptions = Gtk.AttachOptions.Fill;

			cmbProfile3 = Gtk.ComboBoxEntry.NewText ();
			cmbProfile3.Name = "cmbProfile3";
			table2.Add (cmbProfile3);
			Gtk.Table.TableChild profile3Child = (Gtk.Table.TableChild)table2[cmbProfile3];
			profile3Child.TopAttach = 2;
			profile3Child.BottomAttach = 3;
			profile3Child.LeftAttach = 1;
			profile3Child.RightAttach = 2;
			profile3Child.XOptions = Gtk.AttachOptions.Fill;
			profile3Child.YOptions = Gtk.AttachOptions.Fill;

			label7 = new Gtk.Label ();
			label7.Name = "label7";
			label7.LabelProp = Catalog.GetString ("Profile #1");
			table2.Add (label7);
			Gtk.Table.TableChild label7Child = (Gtk.Table.TableChild)table2[label7];
			label7Child.XOptions = Gtk.AttachOptions.Fill;
			label7Child.YOptions = Gtk.AttachOptions.Fill;

			label8 = new Gtk.Label ();
			label8.Name = "label8";
			label8.LabelProp = Catalog.GetString ("Profile #2");
			table2.Add (label8);
			Gtk.Table.TableChild label8Child = (Gtk.Table.TableChild)table2[label8];
			label8Child.TopAttach = 1;
			label8Child.BottomAttach = 2;
			label8Child.XOptions = Gtk.AttachOptions.Fill;
			label8Child.YOptions = Gtk.AttachOptions.Fill;

			label9 = new Gtk.Label ();
			label9.Name = "label9";
			label9.LabelProp = Catalog.GetString ("Profile #3");
			table2.Add (label9);
			Gtk.Table.TableChild label9Child = (Gtk.Table.TableChild)table2[label9];
			label9Child.TopAttach = 2;
			label9Child.BottomAttach = 3;
			label9Child.XOptions = Gtk.AttachOptions.Fill;
			label9Child.YOptions = Gtk.AttachOptions.Fill;

			notebook.Add (table2);
			Gtk.Notebook.NotebookChild tableChild = (Gtk.Notebook.NotebookChild)notebook[table2];
			tableChild.Position = 1;

			label1 = new Gtk.Label ();
			label1.Name = "label1";
			label1.LabelProp = Catalog.GetString ("Compare existing profiles");
			notebook.SetTabLabel (table2, label1);
			label1.ShowAll ();

			vbox2.Add (notebook);
			Gtk.Box.BoxChild notebookChild = (Gtk.Box.BoxChild)vbox2[notebook];
			notebookChild.Position = 0;

			// progress area
			progressBox = new Gtk.HBox ();
			progressBox.Name = "progressBox";
			progressBox.Spacing = 6;

			label3 = new Gtk.Label ();
			label3.Name = "label3";
			label3.Yalign = 0f;
			label3.LabelProp = Catalog.GetString ("Progress:");
			progressBox.Add (label3);
			Gtk.Box.BoxChild label3Child = (Gtk.Box.BoxChild)progressBox[label3];
			label3Child.Position = 0;
			label3Child.Expand = false;
			label3Child.Fill = false;

			vbox3 = new Gtk.VBox ();
			vbox3.Name = "vbox3";
			vbox3.Spacing = 6;

			overallProgress = new Gtk.ProgressBar ();
			overallProgress.Name = "overallProgress";
			// Commit overwrites this value before the progress area is shown.
			overallProgress.Fraction = 0.5;
			vbox3.Add (overallProgress);
			Gtk.Box.BoxChild overallChild = (Gtk.Box.BoxChild)vbox3[overallProgress];
			overallChild.Position = 0;
			overallChild.Expand = false;
			overallChild.Fill = false;

			detailedProgress = new Gtk.ProgressBar ();
			detailedProgress.Name = "detailedProgress";
			detailedProgress.Text = string.Empty;
			vbox3.Add (detailedProgress);
			Gtk.Box.BoxChild detailedChild = (Gtk.Box.BoxChild)vbox3[detailedProgress];
			detailedChild.Position = 1;
			detailedChild.Expand = false;
			detailedChild.Fill = false;

			progressBox.Add (vbox3);
			Gtk.Box.BoxChild vbox3Child = (Gtk.Box.BoxChild)progressBox[vbox3];
			vbox3Child.Position = 1;

			vbox2.Add (progressBox);
			Gtk.Box.BoxChild progressBoxChild = (Gtk.Box.BoxChild)vbox2[progressBox];
			progressBoxChild.Position = 1;
			progressBoxChild.Expand = false;
			progressBoxChild.Fill = false;

			dialogVBox.Add (vbox2);
			Gtk.Box.BoxChild vbox2Child = (Gtk.Box.BoxChild)dialogVBox[vbox2];
			vbox2Child.Position = 0;
			vbox2Child.Padding = 10;

			// action area
			Gtk.HButtonBox actionArea = this.ActionArea;
			actionArea.Name = "dialog1_ActionArea";
			actionArea.Spacing = 10;
			actionArea.BorderWidth = 5;
			actionArea.LayoutStyle = Gtk.ButtonBoxStyle.End;

			buttonCancel = new Gtk.Button ();
			buttonCancel.CanDefault = true;
			buttonCancel.CanFocus = true;
			buttonCancel.Name = "buttonCancel";
			buttonCancel.UseStock = true;
			buttonCancel.UseUnderline = true;
			buttonCancel.Label = "gtk-cancel";
			// Response ids from these buttons reach OnResponse, where Ok saves the selections.
			AddActionWidget (buttonCancel, ResponseType.Cancel);
			Gtk.ButtonBox.ButtonBoxChild cancelChild = (Gtk.ButtonBox.ButtonBoxChild)actionArea[buttonCancel];
			cancelChild.Expand = false;
			cancelChild.Fill = false;

			buttonOk = new Gtk.Button ();
			buttonOk.CanDefault = true;
			buttonOk.CanFocus = true;
			buttonOk.Name = "buttonOk";
			buttonOk.UseStock = true;
			buttonOk.UseUnderline = true;
			buttonOk.Label = "gtk-ok";
			AddActionWidget (buttonOk, ResponseType.Ok);
			Gtk.ButtonBox.ButtonBoxChild okChild = (Gtk.ButtonBox.ButtonBoxChild)actionArea[buttonOk];
			okChild.Position = 1;
			okChild.Expand = false;
			okChild.Fill = false;

			// ShowAll would also show the progress area, so it is hidden again just below, after
			// this call.
			if (Child != null)
			{
				Child.ShowAll ();
			}
			DefaultWidth = 678;
			DefaultHeight = 401;
			// The progress area stays hidden until Commit shows it for a run.
			progressBox.Hide ();
			Show ();
		}

		#endregion

		#endregion

		#region Helpers

		/// <summary>
		/// Returns the used device display name.
		/// </summary>
		private static string FormatDeviceName (ComputationDeviceInfo computationDevice)
		{
			// Produces for example "[d1] Device One" from shortName "d1" and name "Device One";
			// the same string is used for display and for the reverse lookup after an edit.
			return string.Format ("[{0}] {1}", computationDevice.shortName, computationDevice.name);
		}

		#region Events

		/// <summary>
		/// On Ok, saves the selections into the static fields before the base handler raises the
		/// response, so Commit and later dialogs see them.
		/// </summary>
		protected override void OnResponse (Gtk.ResponseType response_id)
		{
			if (response_id == ResponseType.Ok)
			{
				// saving file selection for next time
				selectedFileNames = cmbProfile.Where (e => e.ActiveText != string.Empty).Select (e => e.ActiveText).ToArray ();
				// saving profiling type selection for next time
				selectedProfilingType = rbPerformanceProfiling.Active ? ProfilingTypes.Performance : ProfilingTypes.Accuracy;
			}

			base.OnResponse (response_id);
		}
			
		#endregion

		#region Commitment

		/// <summary>
		/// Collects all GUI data and transforms it to the appropriate
		/// types.
		/// 
		/// </summary>
		public bool Commit ()
		{
			// direct comparison mode
			if (notebook.Page == 1)
			{
				// Uses the names saved by OnResponse, not the current entry texts, so it depends
				// on an Ok response coming first.
				RedshiftCore.Profiler.Pad.CompareFiles (CoreUtils.Map<string, ProfilerPad.ProfileIdentifier> (selectedFileNames, f => new ProfilerPad.ProfileIdentifier (f)));
				return true;
			}

			// build mode
			int countActiveDevices = selectedProfileSettings.Count (s => s.active);
			// For example, one active row fails here; three active rows pass for performance
			// profiling but fail the accuracy check below.
			if (countActiveDevices < 2)
			{
				RedshiftCore.System.ShowErrorMsg (Catalog.GetString ("Comparison profile"), Catalog.GetString ("A comparison profile requires at least two devices!"), this);
				return false;
			}
			else if (selectedProfilingType == ProfileComparisonDialog.ProfilingTypes.Accuracy && countActiveDevices > 2)
			{
				RedshiftCore.System.ShowErrorMsg (Catalog.GetString ("Comparison profile"), Catalog.GetString ("Accuracy profiling currently only supports up to two devices!"), this);
				return false;
			}

			int index = 0;

			DeviceProfileSetting[] activeDeviceSettings = selectedProfileSettings.Where (s => s.active).ToArray ();

			ProfilerBase[] profilingResult = new ProfilerBase[activeDeviceSettings.Length];

			// Each end-of-profile event stores the profile in the slot given by index at the time
			// the event fires; the loop advances index only after SendCmd returns. The profile is
			// closed after it is stored.
			DebuggerManager.ProfilerDelegate callback =
				(IDebugger debugger, Quasar.Compiler.ICompiledProgram program, ProfilerBase profile) =>
			{
				profilingResult[index] = profile;
				profile.Close ();
				return;
			};

			// Saved so the finally block can restore the debugger's device and precision whatever
			// happens during the runs.
			ComputationDeviceInfo oldComputationDevice = RedshiftCore.Debugger.CurrentComputationDevice;
			ScalarTypes oldScalarType = RedshiftCore.Debugger.ScalarType;

			try
			{
				progressBox.Visible = true;

				// Every 100 ms, pulses the detail bar and pumps pending events to keep the dialog
				// responsive. Returning progressBox.Visible removes the timer once the finally
				// block hides the box.
				GLib.Timeout.Add (100, () =>
					{
						detailedProgress.Pulse ();

						if (Gtk.Application.EventsPending ())
							Gtk.Application.RunIteration (false);

						return progressBox.Visible;
					});

				// Subscribed only for the runs; the finally block removes the handler.
				RedshiftCore.Debugger.OnEndProfile += callback;

				#region Profiling call

				index = 0;
				foreach (var profilingSetting in activeDeviceSettings)
				{
					// With three active devices this shows 0, 1/3 and 2/3 before the three runs;
					// it never reaches 1 inside the loop.
					overallProgress.Fraction = 1.0 * index / activeDeviceSettings.Length;
					detailedProgress.Fraction = 0.0;

					if (Gtk.Application.EventsPending ())
						Gtk.Application.RunIteration (false);

					// Device and precision must be set before the session restarts, so the new
					// session runs with them.
					RedshiftCore.Debugger.CurrentComputationDevice = profilingSetting.computationDeviceInfo;
					RedshiftCore.Debugger.ScalarType = profilingSetting.precisionInfo.scalarType;

					// Ending and then beginning a session gives each device a fresh session with
					// the settings just applied.
					RedshiftCore.Debugger.EndSession (DebuggerManager.EndDebuggingSessionReason.UserRequest);
					RedshiftCore.Debugger.BeginSession ();

					var session = RedshiftCore.Debugger.GetCurrentSession ();
					// The command name selects the profiling kind, and the document path is quoted
					// inside the command string.
					if (selectedProfilingType == ProfilingTypes.Performance)
						session.SendCmd (string.Format ("run_prof \"{0}\"", document.Filename), null, false);
					else
						session.SendCmd (string.Format ("run_acc \"{0}\"", document.Filename), null, false);

					index++;
				}

				// The comparison is queued on the GUI thread, so it runs after Commit has returned
				// and the finally block has restored the settings. It uses whatever profiles the
				// callback has stored by then.
				Gtk.Application.Invoke (delegate
					{
						RedshiftCore.Profiler.Pad.CompareFiles (profilingResult.Select (p => new ProfilerPad.ProfileIdentifier (p)).ToArray ());
					});

				#endregion
			}
			catch (Exception)
			{
				// The finally block still runs before this value is returned, so the debugger
				// settings are restored on failure too.
				return false;
			}
			finally
			{
				// restoring generic settings
				RedshiftCore.Debugger.OnEndProfile -= callback;
				// Hiding the box also stops the pulse timer on its next tick.
				progressBox.Visible = false;
				RedshiftCore.Debugger.CurrentComputationDevice = oldComputationDevice;
				RedshiftCore.Debugger.ScalarType = oldScalarType;

				// Ends the last profiling session so the debugger is not left in one set up for a
				// comparison run.
				RedshiftCore.Debugger.EndSession (DebuggerManager.EndDebuggingSessionReason.UserRequest);
			}

			return true;
		}
		
		#endregion

		#endregion

	}
}
