/*
 * Builds and runs the user preferences dialog. The constructor first calls Build to create the
 * widgets. It then loads current values into them from RedshiftCore settings, the
 * ConfigurationSystem groups and the GTK theme directory, and wires the change handlers. Color
 * scheme and GTK theme changes take effect at once through their Changed handlers; every other
 * field is written only when Apply runs. Commit runs Apply and saves once more, and Cancel
 * restores the settings copy and the theme names captured in the constructor. The message filter
 * page keeps one MessageFilterNode per compiler message in a TreeStore. Preset selection, row
 * toggles and Apply all read or write those nodes' active flags, and Apply turns them back into
 * comma-separated lists of disabled codes.
 */
using System;
using Gtk;
using Pango;
using Quasar.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Quasar.Redshift.Core;
using System.Reflection;
using Quasar.Redshift.GUI;
using Quasar.Redshift.GUI.Managers;
using Quasar.Remoting;
using Quasar.Runtime.Python;
using static Quasar.ConfigurationSystem;

namespace Quasar.Redshift
{
	public partial class PreferencesDialog : Gtk.Dialog
	{
		#region Protected variables

		/// <summary>
		/// Captured before anything is edited, because theme and color scheme changes apply live;
		/// Cancel writes both back.
		/// </summary>
		protected String originalColorThemeName, originalGtkThemeName;
		/// <summary>
		/// Snapshot of the settings group taken in the constructor, before any widget is loaded;
		/// Cancel passes it to ConfigurationSystem.Redshift.Restore.
		/// </summary>
		protected SettingsGroup backup;

		#endregion

		#region Private variables

		/// <summary>
		/// Entries of the color scheme combo, in display order. The selected entry's text is stored
		/// as the color theme name as it stands, and the constructor preselects the entry equal to
		/// the current name.
		/// </summary>
		private string[] ColorSchemeNames = new string[] {
			"Default",
			"C64",
			"IrBlack",
			"Solarized_Dark",
			"Oblivion",
			"Solarized_Light",
			"TangoLight",
            "Visual Studio",
            "Kobalt",
            "Sublime Text 2",
            "Obsidian",
			"Notepad++",
			"Inkpot",
			"Schuss"
		};

		private string[] ColorSchemeDescriptions = new string[] {
			"Default color scheme",
			"A style that uses the old Commodore 64 colors",
			"IR Black style from Vim",
			"An artful dark theme",
			"...where the soul is lost in outer space",
			"An artful, light scheme",
			"A light scheme using colors from the Tango project",
            "Resembles Microsoft Visual Studio",
            "Sublime Text 2 dark color theme",
            "Obsidian dark color theme",
			"Notepad++ like style",
			"Inkpot dark color theme",
			"Another light scheme"
		};
		#endregion

		#region Sub classes

		/// <summary>
		/// One row of the message filter list. A header row carries only a caption in description
		/// and an empty code. A message row carries one enum member's attribute, its enum type and
		/// its integer value; that value is also the bit position used when the filter is rebuilt
		/// and encoded.
		/// </summary>
		class MessageFilterNode : Gtk.TreeNode {
			public bool active;
			public string description;
			public string code;
			public int index; // index in the bitmask, within its 'messageType'
			public Type messageType;
			public bool isHeader;
			/// <summary>
			/// Null on header rows, so every reader of its level first checks isHeader.
			/// </summary>
			public readonly ErrCodeAttribute errCodeAttribute;

			/// <summary>
			/// Header row: active stays false and the attribute stays null.
			/// </summary>
			public MessageFilterNode(string headerName) {
				this.code = string.Empty;
				this.description = headerName;
				this.isHeader = true;
			}

			/// <summary>
			/// The enabled flag comes from the settings bitmask at position index.
			/// </summary>
			public MessageFilterNode(ErrCodeAttribute errCodeAttribute, Type messageType, int index, bool enabled) {
				this.errCodeAttribute = errCodeAttribute;
				this.code = errCodeAttribute.code;
				this.description = errCodeAttribute.description;
				this.active = enabled;
				this.index = index;
				this.messageType = messageType;
				this.isHeader = false;
			}

			/// <summary>
			/// These attributed properties expose the fields as node columns. The dialog's
			/// TreeStore does not use them: its cell data functions read the fields directly.
			/// </summary>
			[TreeNodeValue(Column = 0)]
			public bool Enabled {
				get { return active; }
			}

			[TreeNodeValue(Column = 1)]
			public string Description {
				get { return description; }
			}

			[TreeNodeValue(Column = 2)]
			public string Name {
				get { return code; }
			}
		}
		#endregion

		#region Class constructors

		public PreferencesDialog ()
		{
			// Build must run first, because every widget field used below is created there.
			this.Build ();
			Gtk.Settings gtksettings = Gtk.Settings.Default;
			
			int i;
			
			// Save current settings (to check against later when applying)
			originalColorThemeName = RedshiftCore.Workspace.ColorThemeName;
			// Read before the combos are filled, so these hold the running values even after later
			// selection changes.
			originalGtkThemeName = gtksettings.ThemeName;
			
			// Preselects the entry equal to the current color theme name; if nothing matches, no
			// entry is active.
			this.FillComboBox (cbColorschemes, ColorSchemeNames, originalColorThemeName);
            // Each subdirectory of the GTK theme directory becomes an entry, and the one named
            // like the running theme is preselected by its position i. For example, with
            // directories A, B and C and the running theme B, entry 1 is active.
            if (System.IO.Directory.Exists(Gtk.Rc.ThemeDir))
            {
                i = 0;
                foreach (string directory in System.IO.Directory.GetDirectories(Gtk.Rc.ThemeDir))
                {
                    String name = System.IO.Path.GetFileName(directory);
                    cbThemeNames.AppendText(name);
                    if (name == gtksettings.ThemeName)
                    {
                        cbThemeNames.Active = i;
                    }
                    i++;
                }
            }
            else
            {
                // Theme directory does not exist
                cbThemeNames.AppendText("Default");
            }

			// Attached only after both combos are filled. Setting Active while filling therefore
			// fires no handler and applies no theme.
			this.cbColorschemes.Changed += new EventHandler (cbColorschemes_Changed);
			this.cbThemeNames.Changed += new EventHandler (cbThemeNames_Changed);
			this.btChangeEditorFont.Clicked += new EventHandler (btChangeEditorFont_Clicked);

			SettingsManager settings = RedshiftCore.Settings;
			// Taken before any edit, so Cancel can return to the state the dialog opened with.
			backup = settings.Group.Copy ();

			this.fcHomeDirectory.SetFilename ((String)settings["HOME_DIR"]);

			this.chkEnableAutoCompletion.Active = (bool)settings["EDITOR_ENABLE_AUTOCOMPLETION"];
			this.chkEnableFolding.Active = (bool)settings["EDITOR_ENABLE_FOLDING"];
			this.chkHighlightCaretLine.Active = (bool)settings["EDITOR_HIGHLIGHT_CARETLINE"];
			this.chkHighlightMatchingBrackets.Active = (bool)settings["EDITOR_HIGHLIGHT_MATCHINGBRACKET"];
			this.chkHighlightVarReferences.Active = (bool)settings["EDITOR_HIGHLIGHT_VARIABLEREFERENCES"];
			this.chkShowEOLMarkers.Active = (bool)settings["EDITOR_SHOW_EOLMARKERS"];
			this.chkShowLineNumbers.Active = (bool)settings["EDITOR_SHOW_LINENUMBERS"];
			this.chkShowWhiteSpace.Active = (bool)settings["EDITOR_SHOW_WHITESPACE"];
			this.chkShowFunctionSeparators.Active = (bool)settings["EDITOR_SHOW_FUNCTIONSEPARATORS"];
			this.chkShowHorizontalLines.Active = (bool)settings["EDITOR_SHOW_HORIZONTALLINES"];
			this.lblEditorFont.Text = (String)settings["EDITOR_DEFAULTFONT"];
			this.chkHighlightSyntaxErrors.Active = (bool)settings["EDITOR_HIGHLIGHT_SYNTAXERRORS"];
			this.chkAutoParse.Active = (bool)settings["EDITOR_AUTOPARSE"];
			this.chkShowMaxColumn.Active = (bool)settings["EDITOR_SHOWMAXCOLUMNWIDTH"];
	
			this.chkAutoSaveWhenCompiling.Active = (bool)settings["ENVIRONMENT_AUTOSAVEBEFORECOMPILE"];

			this.chkAutoUpdate.Active = (bool)settings["ENVIRONMENT_AUTOUPDATES"];

			this.spinParsingDelay.Value = (double)settings["EDITOR_PARSINGDELAY"];

			// The width is stored as text. Anything unparsable or outside 40..200 falls back to
			// 80: "120" stays 120, while "300" and "abc" both become 80.
			int maxColumnWidth;
			if (!int.TryParse((String)settings["EDITOR_MAXCOLUMNWIDTH"], out maxColumnWidth) || maxColumnWidth < 40 || maxColumnWidth > 200)
				maxColumnWidth = 80;
			
			// Same fallback for line height. Outside 0.5..2.0 or unparsable gives 1.30, so "0.4"
			// becomes 1.30 and "1.5" stays 1.5. Parsing uses the current culture, as does the
			// ToString("0.00") in Apply.
			double lineHeight;
			if (!double.TryParse((String)RedshiftCore.Settings["EDITOR_LINEHEIGHT"], out lineHeight) || lineHeight < 0.5 || lineHeight > 2.0)
				lineHeight = 1.30;
			
			this.spinMaxColumn.Adjustment.Value = maxColumnWidth;
			this.spinLineHeight.Adjustment.Value = lineHeight;
			
			// Each spin button is editable only while its checkbox is ticked. The state is set
			// once here, and the Toggled handler keeps it in step afterwards.
			this.spinMaxColumn.Sensitive = this.chkShowMaxColumn.Active;
			this.chkShowMaxColumn.Toggled += delegate {
				this.spinMaxColumn.Sensitive = this.chkShowMaxColumn.Active;
			};
			
			this.spinParsingDelay.Sensitive = this.chkAutoParse.Active;
			this.chkAutoParse.Toggled += delegate {
				this.spinParsingDelay.Sensitive = this.chkAutoParse.Active;
			};

			// The entries are formatted from the debugger's device and precision lists. A stored
			// string preselects an entry only if it equals that formatted text exactly; for
			// example, a device with shortName "x" and name "y" is listed as "[x] y".
			string defaultDevice = (string)settings["ENVIRONMENT_DEFAULTDEVICE"];
			string defaultPrecision = (string)settings["ENVIRONMENT_DEFAULTPRECISION"];
			this.FillComboBox(this.cbDefaultComputationEngine, RedshiftCore.Debugger.ComputationDevices.Select(dev => String.Format("[{0}] {1}", dev.shortName, dev.name)), defaultDevice);
			this.FillComboBox(this.cbDefaultPrecision, RedshiftCore.Debugger.PrecisionInfo.Select(prec => prec.longName), defaultPrecision);

			// Message filter page
			var column = GtkExtensions.NewColumn (Mono.Unix.Catalog.GetString(string.Empty), 32);
			// The first column holds the checkbox. Its cell data function reads the
			// MessageFilterNode from model column 0 and hides the toggle on header rows.
			CellRendererToggle toggle = new CellRendererToggle ();
			toggle.Width = 36;
			column.PackStart (toggle, false);
			column.SetCellDataFunc (toggle, (TreeViewColumn c, CellRenderer cell, TreeModel model, TreeIter iter) => {
				var node = (MessageFilterNode) model.GetValue (iter, 0);
				var celltoggle = cell as CellRendererToggle;
				if (celltoggle != null) {
					celltoggle.Active = node.active;
					celltoggle.Visible = !node.isHeader;
				}
			});
			// The toggle renderer does not change the model itself, so this handler flips the
			// node's flag and then recomputes the preset. If UpdateSelectedPreset picks a named
			// preset, the Changed handler reapplies it. This reproduces the same flags, because
			// with no conflict exactly the rows at or below that level are on.
			toggle.Toggled += (source, args) => {
				var model = tvMessageFilters.Model;
				TreeIter iter;
				if (model.GetIter (out iter, new TreePath (args.Path))) {
					var node = (MessageFilterNode) model.GetValue (iter, 0);
					// Setting Custom first makes the Changed event it raises leave every row
					// unchanged.
					cmbPreset.Active = (int) InformationLevel.Custom;
					// reversed when toggled
					node.active = !node.active;
					UpdateSelectedPreset();
				}
			};
			tvMessageFilters.AppendColumn (column);

			column = GtkExtensions.NewColumn (Mono.Unix.Catalog.GetString("Description"), 500);
			tvMessageFilters.AppendColumn (column);

			CellRendererText text = new CellRendererText ();
			column.PackStart (text, true);
			column.SetCellDataFunc (text, (TreeViewColumn c, CellRenderer cell, TreeModel model, TreeIter iter) => {
				var node = (MessageFilterNode) model.GetValue (iter, 0);
				var cellText = cell as CellRendererText;
				if (cellText != null) {
					// Header captions are shown in bold. The text is escaped first, so characters
					// such as < or & in a description cannot break the markup.
					cellText.Markup = string.Format (node.isHeader ? "<b>{0}</b>" : "{0}", GLib.Markup.EscapeText (node.description));
				}
			});
			tvMessageFilters.AppendColumn (column);

			column = GtkExtensions.NewColumn (Mono.Unix.Catalog.GetString("Code"), 200);
			CellRendererText columnCellText = new CellRendererText ();
			column.PackStart (columnCellText, true);
			column.SetCellDataFunc (columnCellText, (TreeViewColumn c, CellRenderer cell, TreeModel model, TreeIter iter) => {
				var node = (MessageFilterNode) model.GetValue (iter, 0);
				var cellText = cell as CellRendererText;
				if (cellText != null) {
					cellText.Markup = string.Format (node.isHeader ? "<b>{0}</b>" : "{0}", GLib.Markup.EscapeText (node.code));
				}
			});
			tvMessageFilters.AppendColumn (column);

			// A single-column store of MessageFilterNode objects; all three view columns render
			// from that one object.
			tvMessageFilters.Model = new TreeStore (typeof(MessageFilterNode));
			var treeStore = (TreeStore) tvMessageFilters.Model;
			
			// A fresh CompilerSettings supplies the enabled bitmasks. Each caption row is followed
			// by one row for every member of that enum that carries an ErrCodeAttribute.
			CompilerSettings cs = new CompilerSettings ();
			TreeIter parent;
			parent = treeStore.AppendValues (new MessageFilterNode ("Warnings"));
			PopulateTreeStore<WarningTypes> (cs.ShowWarningMsgTypesBits, treeStore, parent);
			parent = treeStore.AppendValues (new MessageFilterNode ("Performance hints"));
			PopulateTreeStore<PerformanceHints> (cs.ShowPerformanceHintMsgTypesBits, treeStore, parent);
			parent = treeStore.AppendValues (new MessageFilterNode ("Information"));
			PopulateTreeStore<InformationMsgTypes> (cs.ShowInformationMsgTypesBits, treeStore, parent);
			parent = treeStore.AppendValues (new MessageFilterNode ("Optimizations"));
			PopulateTreeStore<OptimizationMsgTypes> (cs.ShowOptimizationMsgTypesBits, treeStore, parent);

			// Runs before the Changed handler is attached, so choosing the initial preset cannot
			// rewrite the loaded flags.
			UpdateSelectedPreset ();
			cmbPreset.Changed += CmbPreset_Changed;

			// Python environment page

			PythonEnvironments available = new PythonEnvironments ();
			ConfigurationSystem.SettingsValue configuredEnv = ConfigurationSystem.Runtime ["RUNTIME_PYTHON_ENV"];
			available.AutoDetect ();
			// On Windows, entry 0 is the current-settings item and the environments follow from
			// position 1, so activeId counts from 1. A configured name that matches no environment
			// leaves entry 0 selected.
			int activeId = 0;
			i = 0;

            // Environment selection is only offered on Windows
            if(Core.SystemManager.OperatingSystem == OS.Windows){
                cmbPythonEnvironment.AppendText("(Current environment settings)");
                foreach (Quasar.Runtime.Python.PythonEnvironment env in available) {
                    i++;
                    if ((string)configuredEnv == env.name)
                        activeId = i;
                    cmbPythonEnvironment.AppendText (env.name);
                }
            
            cmbPythonEnvironment.Active = activeId;
            } else {
                cmbPythonEnvironment.AppendText(available[0].name);
                cmbPythonEnvironment.Active = 0;
            }


			// Remote connections page
			SettingsGroup cfgCompiler = ConfigurationSystem.Compiler;
			this.txtServerPort.Text = cfgCompiler["SERVER_PORT"].ToString();
			this.txtServerDebuggingPort.Text = cfgCompiler["SERVER_DEBUGGING_PORT"].ToString();
			// The box is ticked when the stored filter equals "AcceptLocalOnly", ignoring case;
			// Apply writes back the enum member's name.
			this.chkAllowLocalConnections.Active = string.Compare((string)cfgCompiler["SERVER_CONNECTIONFILTER"], "AcceptLocalOnly", true) == 0;
			this.chkDebugAllowLocalConnections.Active = string.Compare((string)cfgCompiler["SERVER_DEBUGGING_CONNECTIONFILTER"], "AcceptLocalOnly", true) == 0;

			this.txtServerPort.AddPortValidationHandler ();
			this.txtServerDebuggingPort.AddPortValidationHandler ();
		}

		#endregion

		#region Syntax highlighting, source code checks, filters

		/// <summary>
		/// Applies a named preset. The combo index is compared directly with
		/// InformationLevel, so the order of the cmbPreset items must follow that enum. A row
		/// is enabled when its level is at or below the chosen one. For example, choosing index 1
		/// enables the level 0 and level 1 rows and disables the level 2 rows.
		/// </summary>
		void CmbPreset_Changed (object sender, EventArgs e)
		{
			int level = cmbPreset.Active;
			// ErrorLevel.Custom => no change needed
			if (level < (int)InformationLevel.Custom) {
				var treeStore = (TreeStore) tvMessageFilters.Model;
				treeStore.Visit<MessageFilterNode> (GtkExtensions.VisitorStrategy.DepthFirst, (iter, node) => {
					// ignore headers
					if (!node.isHeader) {
						node.active = node.errCodeAttribute.level <= (InformationLevel)level;
					}
					// continue
					return false;
				});

				// The nodes are changed in place rather than through the store, so a redraw is
				// requested to show the new toggle states.
				tvMessageFilters.QueueDraw ();
			}
		}

		/// <summary>
		/// Infers the preset from the toggles in two passes. The first finds the highest level
		/// among enabled rows; the second checks whether any disabled row sits at or below that
		/// level. Example: if levels 0 and 1 are all on and level 2 is all off, the result is index
		/// 1. With one level 0 row off, the result is Custom. With nothing on, minLevel stays 0,
		/// and any disabled level 0 row also gives Custom.
		/// </summary>
		void UpdateSelectedPreset ()
		{
			var treeStore = (TreeStore) tvMessageFilters.Model;
			int minLevel = 0;
			bool conflict = false;

			// compute highest level of all enabled error codes
			treeStore.Visit<MessageFilterNode> (GtkExtensions.VisitorStrategy.DepthFirst, (iter, node) => {
				// ignore headers
				if (!node.isHeader && node.active) {
					minLevel = Math.Max (minLevel, (int) node.errCodeAttribute.level);
				}
				// continue
				return false;
			});

			// is custom, because an error occurs at a lower error level and is disabled
			// e.g. Preset == Guru, but
			//		[ ] C4000		err.FatalCode		CompilerErrorLevel.Guru
			//		[*] O0000		misc.MissingOptSym	CompilerErrorLevel.Warning
			treeStore.Visit<MessageFilterNode> (GtkExtensions.VisitorStrategy.DepthFirst, (iter, node) => {
				// ignore headers
				if (!node.isHeader && !node.active) {
					if (node.errCodeAttribute.level <= (InformationLevel)minLevel) conflict = true;
				}
				// continue
				return false;
			});

			cmbPreset.Active = conflict ? (int) InformationLevel.Custom : minLevel;
		}

		/// <summary>
		/// Cache shared by every enum type and keyed by the boxed enum value. Boxed enums compare
		/// their type as well as their number, so equal integers from different enums stay
		/// distinct.
		/// </summary>
		protected Dictionary<object,ErrCodeAttribute> errCodeLookup = new Dictionary<object, ErrCodeAttribute> ();
		/// <summary>
		/// On a miss, scans every public static field of T (its members) and caches each one's
		/// attribute, so later calls for any member of T hit the cache. A member without the
		/// attribute misses every time, repeats the scan and returns null.
		/// </summary>
		ErrCodeAttribute GetErrCodeAttribute<T> (T elem) where T : struct
		{
			ErrCodeAttribute attr;

			// Fast path
			if (errCodeLookup.TryGetValue (elem, out attr))
				return attr;
			
			// Slow path: reflection
			FieldInfo [] fields = typeof(T).GetFields (BindingFlags.Static | BindingFlags.Public | BindingFlags.GetField);
			foreach (FieldInfo field in fields) {
				// If a field carries several such attributes, only the first is kept.
				object[] attribs = field.GetCustomAttributes (typeof(ErrCodeAttribute), false);
				if (attribs != null && attribs.Length > 0)
					errCodeLookup [field.GetValue (null)] = (ErrCodeAttribute) attribs [0];
			}
			
			if (errCodeLookup.TryGetValue (elem, out attr))
				return attr;

			return null;
		}

		/// <summary>
		/// Adds one row per attributed member, in Enum.GetValues order, which sorts by value.
		/// Members without the attribute get no row. The flag is read from isEnabled at the
		/// member's integer value, so the bitmask must be longer than the highest attributed value.
		/// </summary>
		void PopulateTreeStore<T> (BitArray isEnabled, TreeStore treeStore, TreeIter parent) where T : struct
		{
			T[] members = (T[])System.Enum.GetValues (typeof(T));
			foreach (T elem in members) {
				var attr = GetErrCodeAttribute (elem);
				if (attr != null) {
					var index = Convert.ToInt32 (elem);
					treeStore.AppendValues (new MessageFilterNode (attr, typeof(T), index, isEnabled [index]));
				}
			}
		}

		/// <summary>
		/// Rebuilds one enum's bitmask from the rows. Its length is the value of the member named
		/// Count, which must exist or Enum.Parse throws. Each row of type T sets the bit at its
		/// index, and bits without a row stay false. Example: with Count 5 and rows for 0, 2 and 3,
		/// where only 2 is active, the result is false, false, true, false, false.
		/// </summary>
		BitArray CreateBitArray<T> (TreeStore treeStore) where T : struct
		{
			var lastElem = Convert.ToInt32 (Enum.Parse (typeof(T), "Count"));
			var bitArray = new BitArray (lastElem);

			treeStore.Visit<MessageFilterNode> (GtkExtensions.VisitorStrategy.DepthFirst, (iter, node) => {
				if (node.messageType == typeof(T)) {
					bitArray [node.index] = node.active;
				}
				return false;
			});
			
			return bitArray;
		}

		/// <summary>
		/// Joins the codes of members whose bit is off, separated by commas. Bit i is matched with
		/// members[i], the i-th member in value order; that member has value i only when the values
		/// run 0, 1, 2… without gaps. Members without an attribute are skipped. Example: bits true,
		/// false, false with codes A, B, C give "B,C", and all bits on give an empty string.
		/// </summary>
		string EncodeDisabledMessageSettings<T>(BitArray bitArray) where T : struct {
			T[] members = (T[])System.Enum.GetValues (typeof(T));
			var list = new List<string>();
			for (int i = 0; i < bitArray.Count; i++)
				if (!bitArray[i] && GetErrCodeAttribute(members[i]) != null)
					list.Add(GetErrCodeAttribute(members[i]).code);
			
			return string.Join (",", list);
		}

		#endregion

		#region Handle interface events

		/// <summary>
		/// Appends the values in order and activates each entry equal to activeText. If several
		/// match, the last stays active; if none match, the active entry is left unchanged.
		/// </summary>
		private void FillComboBox(ComboBox cb, IEnumerable<string> values, String activeText)
		{
			int i = 0;
			foreach (string value in values)
			{
				cb.AppendText(value);
				if (value == activeText)
					cb.Active = i;
				i++;
			}
		}
		
		/// <summary>
		/// Opens a modal font chooser preset to the current label text. The label changes only on
		/// OK, the chooser is destroyed even if Run throws, and the font is stored only when Apply
		/// runs.
		/// </summary>
		void btChangeEditorFont_Clicked (object sender, EventArgs e)
		{
			Gtk.FontSelectionDialog fsd = new Gtk.FontSelectionDialog("Select editor font");
			fsd.Modal = true;
			fsd.Parent = this;
			fsd.WindowPosition = Gtk.WindowPosition.CenterAlways;
			try {
				fsd.SetFontName(this.lblEditorFont.Text);
				if (fsd.Run() == (int)Gtk.ResponseType.Ok)
					this.lblEditorFont.Text = fsd.FontName;
			} finally {
				fsd.Destroy();
			}
		}
		
		void cbThemeNames_Changed (object sender, EventArgs e)
		{
			// Takes effect at once on the default GTK settings; Cancel restores the name captured
			// in the constructor.
			Gtk.Settings.Default.ThemeName = this.cbThemeNames.ActiveText;
		}
		
		void cbColorschemes_Changed (object sender, EventArgs e)
		{
			// Applied at once, then announced so that configuration listeners see the new name.
			RedshiftCore.Workspace.ColorThemeName = this.cbColorschemes.ActiveText;
			RedshiftCore.Workspace.RaiseOnConfigurationChanged ();
		}

		#endregion

		#region Create Apply button events

		/// <summary>
		/// Writes every page back. Editor and environment values go to RedshiftCore.Settings, the
		/// Python choice to the runtime group, and the message filters and server options to the
		/// compiler group. Each group is saved after its writes. The configuration-changed event is
		/// then raised and the Python path is set up.
		/// </summary>
		public void Apply ()
		{
			var settings = RedshiftCore.Settings;
			settings["HOME_DIR"]								= fcHomeDirectory.Filename;
			settings["EDITOR_ENABLE_AUTOCOMPLETION"]			= chkEnableAutoCompletion.Active;
			settings["EDITOR_ENABLE_FOLDING"]					= chkEnableFolding.Active;
			settings["EDITOR_HIGHLIGHT_CARETLINE"]				= chkHighlightCaretLine.Active;
			settings["EDITOR_HIGHLIGHT_MATCHINGBRACKET"]		= chkHighlightMatchingBrackets.Active;
			settings["EDITOR_HIGHLIGHT_VARIABLEREFERENCES"]		= chkHighlightVarReferences.Active;
			settings["EDITOR_SHOW_EOLMARKERS"]					= chkShowEOLMarkers.Active;
			settings["EDITOR_SHOW_LINENUMBERS"]					= chkShowLineNumbers.Active;
			settings["EDITOR_SHOW_WHITESPACE"]					= chkShowWhiteSpace.Active;
			settings["EDITOR_SHOW_FUNCTIONSEPARATORS"]			= chkShowFunctionSeparators.Active;
			settings["EDITOR_SHOW_HORIZONTALLINES"]				= chkShowHorizontalLines.Active;
			settings["EDITOR_DEFAULTFONT"]						= lblEditorFont.Text;
			settings["EDITOR_HIGHLIGHT_SYNTAXERRORS"]			= chkHighlightSyntaxErrors.Active;
			settings["EDITOR_AUTOPARSE"]						= chkAutoParse.Active;
			settings["EDITOR_SHOWMAXCOLUMNWIDTH"]				= chkShowMaxColumn.Active;
			// Numbers are stored as text: the width with no decimals (80.0 becomes "80") and the
			// line height with two (1.3 becomes "1.30"). These are the forms the constructor
			// parses back.
			settings["EDITOR_MAXCOLUMNWIDTH"]					= this.spinMaxColumn.Adjustment.Value.ToString("0");
			settings["EDITOR_LINEHEIGHT"]						= this.spinLineHeight.Adjustment.Value.ToString("0.00");
			settings["ENVIRONMENT_AUTOSAVEBEFORECOMPILE"]		= chkAutoSaveWhenCompiling.Active;
			settings["ENVIRONMENT_GTKTHEME"]					= this.cbThemeNames.ActiveText;
			settings["ENVIRONMENT_AUTOUPDATES"]					= chkAutoUpdate.Active;
			settings["EDITOR_PARSINGDELAY"]						= this.spinParsingDelay.Value;
			settings["ENVIRONMENT_DEFAULTDEVICE"]				= cbDefaultComputationEngine.ActiveText;
			settings["ENVIRONMENT_DEFAULTPRECISION"]			= cbDefaultPrecision.ActiveText;
			settings.Save ();

			// Python environment
			var runtime = ConfigurationSystem.Runtime;
			// On Windows this can be the text of the "(Current environment settings)" entry
			// itself.
			runtime ["RUNTIME_PYTHON_ENV"] = cmbPythonEnvironment.ActiveText;
			runtime.Save ();

			// message filters
			var compiler = ConfigurationSystem.Compiler;
			var treeStore = (TreeStore) tvMessageFilters.Model;
			// Each list goes round the tree twice: the rows become a bitmask, and the bitmask
			// becomes the codes of the disabled messages.
			compiler["COMPILER_DISABLED_WARNINGS"]				= EncodeDisabledMessageSettings<WarningTypes>(CreateBitArray<WarningTypes>(treeStore));
			compiler["COMPILER_DISABLED_PERFORMANCEHINTS"]		= EncodeDisabledMessageSettings<PerformanceHints>(CreateBitArray<PerformanceHints>(treeStore));
			compiler["COMPILER_DISABLED_INFORMATIONMSGS"]		= EncodeDisabledMessageSettings<InformationMsgTypes>(CreateBitArray<InformationMsgTypes>(treeStore));
			compiler["COMPILER_DISABLED_OPTIMIZATIONMSGS"]		= EncodeDisabledMessageSettings<OptimizationMsgTypes>(CreateBitArray<OptimizationMsgTypes>(treeStore));
			compiler["SERVER_PORT"]								= txtServerPort.Text;
			compiler["SERVER_DEBUGGING_PORT"]					= txtServerDebuggingPort.Text;
			// Stored as the enum member's name, which the constructor compares with
			// "AcceptLocalOnly" ignoring case.
			compiler["SERVER_CONNECTIONFILTER"]					= (chkAllowLocalConnections.Active ? ServerIncomingConnectionFilterModes.AcceptLocalOnly : ServerIncomingConnectionFilterModes.AcceptAll).ToString();
			compiler["SERVER_DEBUGGING_CONNECTIONFILTER"]		= (chkDebugAllowLocalConnections.Active ? ServerIncomingConnectionFilterModes.AcceptLocalOnly : ServerIncomingConnectionFilterModes.AcceptAll).ToString();

			
			compiler.Save ();

			// Raised only after all three groups are saved, so listeners read the new values.
			RedshiftCore.Workspace.RaiseOnConfigurationChanged ();

			// Apply Python environment library paths
			RuntimeSystem.SetupPythonPath ();
		}
	
		#endregion
		#region Commit button events

		public void Commit ()
		{
			Apply ();
			RedshiftCore.Settings.Save ();
		}

		#endregion

		#region Cancel button events

		/// <summary>
		/// Undoes only the live changes. It restores the settings snapshot, resets the color scheme
		/// and GTK theme to the values read in the constructor, and raises the event so listeners
		/// pick them up. Values edited only in widgets need no undo, because nothing stored them.
		/// </summary>
		public void Cancel ()
		{
			ConfigurationSystem.Redshift.Restore (backup);
			RedshiftCore.Workspace.ColorThemeName = originalColorThemeName;
			Gtk.Settings.Default.ThemeName = originalGtkThemeName;
			RedshiftCore.Workspace.RaiseOnConfigurationChanged();
		}

		#endregion

	}
}
