/*
 * Builds a modal dialog that exports the current program as a ZIP package. At construction it
 * reads an XML packaging description that sits next to the assembly into platforms, architectures,
 * variables and file groups. It then adds one group per imported module and fills three checkbox
 * lists. Radio buttons and checkbox clicks call UpdatePackages, which works out which groups are
 * included and sums their file sizes. Commit may first build the executable or library through the
 * debugger session, then streams the included files into the archive through EnumerateFiles and
 * AddFileToZip.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;
using System.Xml;
using System.Reflection;

using Gtk;
using Gdk;
using Mono.Unix;
using Quasar.Redshift.Core;
using Quasar.Compiler;
using Quasar.Computations;
using Quasar.Redshift.Reflection;
using Quasar.Spectroscope;

using Quasar.Redshift.GUI;
using ICSharpCode.SharpZipLib.Zip;

namespace Quasar.Redshift
{
	public class ExportPackageDialog : Dialog
	{
		/// <summary>
		/// Loaded from the packaging file. Groups hold these same instances, either the whole array
		/// or a filtered subset, so an active flag set here is seen by every group that lists the
		/// item.
		/// </summary>
		Platform[] platforms;
		Architecture[] architectures;
		/// <summary>
		/// Base for relative group paths, taken from the root-path element after variable
		/// expansion.
		/// </summary>
		string rootPath;
		/// <summary>
		/// Inner XML of the info element, shown by the Info button.
		/// </summary>
		string infoText;
		
		/// <summary>
		/// LoadPackagingFile replaces this list wholesale; the constructor then appends the
		/// module-import groups to it.
		/// </summary>
		List<Group> groups = new List<Group>();
		
		NodeView nvPlatforms;
		NodeView nvArchitectures;
		NodeView nvGroups;
		
		ProgramStructure programStructure;
		/// <summary>
		/// Byte total of the existing files in the included groups. UpdatePackages recomputes it,
		/// and Commit uses it as the progress denominator.
		/// </summary>
		long totalSize;

		VBox vbox2;
		FileChooserWidget fileChooser;
		VBox vbox3;
		Frame frame2;
		Alignment content1;
		Table table1;
		RadioButton rbBinaries;
		RadioButton rbMakeEXE;
		RadioButton rbMakeLib;
		RadioButton rbSource;
		RadioButton rbSourceAndBinaries;
		Label GtkLabel13;
		Frame frame1;
		Alignment content;
		Label GtkLabel14;
		Label lblTotalSize;
		ProgressBar progressBar;
		Button btInfo;
		Button buttonCancel;
		Button buttonOk;

		/// <summary>
		/// Matches ${NAME}, where NAME is word characters; in "${ROOTPATH}/lib" the name group is
		/// ROOTPATH.
		/// </summary>
		readonly Regex variableRegex = new Regex(@"\$\{(?<name>[\w\d]+)\}", RegexOptions.Compiled);
		/// <summary>
		/// The match is greedy and runs from the first opening brace to the last closing brace, so
		/// "a/{x|y}/b" yields opts "x|y".
		/// </summary>
		readonly Regex pathRegex = new Regex(@"\{(?<opts>.+)\}", RegexOptions.Compiled);
		
		public ExportPackageDialog(ProgramStructure programStructure)
		{
			// Only a local compiled program is accepted; any other kind throws before a widget
			// exists.
			if (!(programStructure.CompiledProgram is CompiledProgram))
				throw new ApplicationException("Please select a local debugging session!");
			
			string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(GetType().Assembly.Location), "Quasar.Packaging.xml");
			
			// This must run before the module imports are added, because loading replaces the
			// groups list and would discard them. Both checks come before Build, which shows the
			// dialog: a failure leaves no dialog behind.
			LoadPackagingFile(path);
			
			// Build creates every widget field used below, so it must come before any access to
			// them.
			this.Build();
			
			// Replaces the CenterAlways set in Build; the height request raises the minimum above
			// Build's default height of 555.
			this.WindowPosition = WindowPosition.Center;
			HeightRequest = 800;
			
			this.programStructure = programStructure;
			
			// For a program named demo the title becomes "Export redistributable package -
			// [demo.q]".
			this.Title += string.Format(" - [{0}.q]", programStructure.Name);
			
			// --- add module imports to groups ---
			var uniqueModuleImports = RedshiftCore.ReflectionServices.FindAll(programStructure, SearchModes.ChildrenLast, 
				(ICodeStructure c) => c is ModuleImport && !(c is BuiltinFunctions), null)
				.Cast<ModuleImport>().Select(imp => imp.FullPath).Distinct();
			
			// Each distinct imported module becomes a one-file group that is offered on every
			// platform and architecture. For example, /src/util.cu gives path /src and name
			// util.cu, and isSourceFile is true because of the .cu extension.
			foreach (var fileName in uniqueModuleImports) {
				groups.Add(new Group() {
					files = new List<string>() { System.IO.Path.GetFileName(fileName) },
					path = System.IO.Path.GetDirectoryName(fileName),
					name = System.IO.Path.GetFileName(fileName),
					isSourceFile = System.IO.Path.GetExtension(fileName) == ".q" || System.IO.Path.GetExtension(fileName) == ".cpp"
						|| System.IO.Path.GetExtension(fileName) == ".cu",
					architectures = architectures,
					platforms = platforms,
				});
			}
			
			// --- create file chooser ---
			var filter = new FileFilter();
			filter.AddPattern("*.zip");
			filter.Name = Catalog.GetString("ZIP files (*.zip)");
			
			// The filter only affects browsing; Commit forces the .zip extension anyway.
			fileChooser.Action = FileChooserAction.Save;
			fileChooser.AddFilter(filter);
			
			// --- setup main GUI ---
			var hbox = new HBox();
			// content is the Alignment inside the platform-and-architecture frame from Build, and
			// the three lists sit side by side in it.
			content.Add(hbox);
			
			// - platform -
			var platformVBox = new VBox();
			platformVBox.BorderWidth = 6;
			
			platformVBox.PackStart(NewLabel(Catalog.GetString("<b>Platforms:</b>")), false, false, 0);
			
			var curPlatform = RuntimeSystem.Platform.ToString();
			// Passing false wires the click handler but leaves the checkboxes greyed; the radio
			// handlers change that later.
			nvPlatforms = CreateNodeView<Platform>(false);
			// A platform starts checked only when its display name equals the running platform's
			// string; ids play no part here.
			foreach (Platform platform in platforms) {
				nvPlatforms.NodeStore.AddNode(new MyTreeNode<Platform>() {
					value = platform,
					active = platform.name == curPlatform,
					name = platform.name,
				});
			}
			platformVBox.Add(nvPlatforms.Parent);
			
			// - architectures -
			var architecturesVBox = new VBox();
			architecturesVBox.BorderWidth = 6;
			
			architecturesVBox.PackStart(NewLabel(Catalog.GetString("<b>Architectures:</b>")), false, false, 0);
			nvArchitectures = CreateNodeView<Architecture>(false);
			
			foreach (Architecture arch in architectures) {
				// Only architectures whose bit width matches the running process are listed, for
				// example 64 in a 64-bit process, and all of them start checked. The others stay
				// in the array with active false, so groups limited to them are never included.
				if (arch.archBits == IntPtr.Size * 8) {
					nvArchitectures.NodeStore.AddNode(new MyTreeNode<Architecture>() {
						value = arch,
						active = true,
						name = arch.name,
					});
				}
			}
			
			architecturesVBox.Add(nvArchitectures.Parent);
			
			// - files/groups -
			var filesVBox = new VBox();
			filesVBox.BorderWidth = 6;
			
			// Group checkboxes are sensitive but get no click handler, because UpdatePackages
			// computes their state rather than the user.
			nvGroups = CreateNodeView<Group>(true);
			foreach (Group group in groups) {
				nvGroups.NodeStore.AddNode(new MyTreeNode<Group>() {
					value = group,
					active = true,
					name = group.name
				});
			}
			
			filesVBox.PackStart(NewLabel(Catalog.GetString("<b>Packages/files:</b>")), false, false, 0);
			filesVBox.Add(nvGroups.Parent);

			// --- connect events ---
			rbSourceAndBinaries.Toggled += this.rbSourceAndBinaries_Toggled;
			rbBinaries.Toggled += this.rbBinaries_Toggled;
			rbSource.Toggled += this.rbSource_Toggled;
			btInfo.Clicked += this.btInfo_Clicked;
			
			// Computes the initial inclusion and total size before the lists are shown.
			UpdatePackages();
			
			// --- show GUI ---
			hbox.Add(platformVBox);
			hbox.Add(architecturesVBox);
			hbox.Add(filesVBox);
			content.ShowAll();
			
			// Selecting Source runs the toggled handlers, which grey out both lists and recompute
			// the groups.
			rbSource.Active = true;
			
			// Source export needs no build, so the build-kind choice starts disabled; the two
			// binary modes enable it.
			rbMakeEXE.Sensitive = false;
			rbMakeLib.Sensitive = false;
		}
		
		void btInfo_Clicked (object sender, EventArgs e)
		{
			RedshiftCore.System.ShowInfoMsg(Title, infoText, this);
		}

		
		/// <summary>
		/// In the binary modes architectures can be toggled, while platforms stay at their initial
		/// selection.
		/// </summary>
		void rbSourceAndBinaries_Toggled (object sender, EventArgs e)
		{
			nvArchitectures.Columns[0].CellRenderers[0].Sensitive = true;
			nvPlatforms.Columns[0].CellRenderers[0].Sensitive = false;
			nvArchitectures.QueueDraw();
			nvPlatforms.QueueDraw();
			
			rbMakeEXE.Sensitive = true;
			rbMakeLib.Sensitive = true;
			
			UpdatePackages();
		}

		void rbBinaries_Toggled (object sender, EventArgs e)
		{
			nvArchitectures.Columns[0].CellRenderers[0].Sensitive = true;
			nvPlatforms.Columns[0].CellRenderers[0].Sensitive = false;
			nvArchitectures.QueueDraw();
			nvPlatforms.QueueDraw();
			
			rbMakeEXE.Sensitive = true;
			rbMakeLib.Sensitive = true;
			
			UpdatePackages();
		}
		
		/// <summary>
		/// Source export takes no list input; inclusion then depends on isSourceFile and the active
		/// flags already set.
		/// </summary>
		void rbSource_Toggled (object sender, EventArgs e)
		{
			nvArchitectures.Columns[0].CellRenderers[0].Sensitive = false;
			nvPlatforms.Columns[0].CellRenderers[0].Sensitive = false;
			nvArchitectures.QueueDraw();
			nvPlatforms.QueueDraw();
			
			rbMakeEXE.Sensitive = false;
			rbMakeLib.Sensitive = false;
			
			UpdatePackages();
		}
		
		/// <summary>
		/// Base for list items. active is the model-side selection that UpdatePackages copies from
		/// the tree nodes and that groups test.
		/// </summary>
		class ToggleItem
		{
			public bool active;
		}
		
		/// <summary>
		/// Builds a one-column list with a checkbox bound to model column 0 and a name bound to
		/// column 1, inside a scrolled window. Callers add nodeView.Parent, which is that window,
		/// to their layout. The renderer stores its view under the key nv so the shared generic
		/// handler can find the model again.
		/// </summary>
		NodeView CreateNodeView<T>(bool isSensitive) where T: ToggleItem
		{
			var scrolledWindow = new ScrolledWindow() {
				VscrollbarPolicy = PolicyType.Automatic,
				HscrollbarPolicy = PolicyType.Never,
			};

			var nodeView = new NodeView();
			var col = GtkExtensions.NewColumn(Catalog.GetString("Name"), 160);
			
			Gtk.CellRendererToggle toggleRenderer = new Gtk.CellRendererToggle();
			col.PackStart(toggleRenderer, false);
			col.AddAttribute(toggleRenderer, "active", 0);
			
			if (!isSensitive)
				toggleRenderer.Toggled += this.toggleRenderer_Toggled<T>;
			toggleRenderer.Sensitive = isSensitive;
			
			toggleRenderer.Data["nv"] = nodeView;
			
			Gtk.CellRendererText nameRenderer = new Gtk.CellRendererText();
			col.PackStart(nameRenderer, true);
			
			// Reads the checkbox renderer's sensitivity at draw time, which is why the radio
			// handlers call QueueDraw after changing it.
			col.SetCellDataFunc(nameRenderer, (TreeCellDataFunc)((column, cell, model, iter) => {
				bool sensitive = toggleRenderer.Sensitive;
				string text = model.GetValue(iter, 1).ToString();
				
				nameRenderer.Markup = string.Format(sensitive ? "{0}" : "<span color=\"gray\">{0}</span>", text);
			}));
			
			col.AddAttribute(nameRenderer, "text", 1);
	
			nodeView.AppendColumn(col);
			nodeView.SetNodeViewStore(typeof(MyTreeNode<T>));
			nodeView.HeadersVisible = false;
			
			scrolledWindow.Add(nodeView);

			return nodeView;
		}
		
		/// <summary>
		/// Column 2 holds the node itself, so a handler that has only a tree path can get back the
		/// typed node and its value.
		/// </summary>
		[TreeNode(ListOnly = true)]
		class MyTreeNode<T> : TreeNode
		{
			public T value;
			
			[TreeNodeValue(Column=0)]
			public bool active;
			
			[TreeNodeValue (Column=1)]
			public string name;
			
			[TreeNodeValue (Column=2)]
			public MyTreeNode<T> self;

			public MyTreeNode()
			{
				self = this;
			}
		}
		
		/// <summary>
		/// Flips the clicked node and recomputes. The Sensitive test matters because the handler
		/// stays attached while the radio buttons grey the renderer out.
		/// </summary>
		void toggleRenderer_Toggled<T>(object o, ToggledArgs args) where T: ToggleItem
		{
			var renderer = (Gtk.CellRendererToggle)o;
			var nodeView = (NodeView)renderer.Data["nv"];
			
			TreeIter iter;
			if (((TreeView)nodeView).Model.GetIter (out iter, new Gtk.TreePath(args.Path)) && renderer.Sensitive) {
				var node = (MyTreeNode<T>)((TreeView)nodeView).Model.GetValue(iter, 2);
				node.active = !node.active;
				
				UpdatePackages();
			}
		}
		
		/// <summary>
		/// Works in two phases. First it copies every architecture and platform checkbox into its
		/// item, so all groups that share the item see the change. Then a group is included only if
		/// at least one of its architectures and one of its platforms is active and its kind fits
		/// the mode. With Binaries, rbSource.Active is false, so only groups with isSourceFile
		/// false qualify; Source and binaries accepts both kinds.
		/// </summary>
		void UpdatePackages()
		{
			totalSize = 0;
			
			foreach (MyTreeNode<Architecture> node in nvArchitectures.NodeStore) {
				node.value.active = node.active;
			}
			
			foreach (MyTreeNode<Platform> node in nvPlatforms.NodeStore) {
				node.value.active = node.active;
			}
			
			foreach (MyTreeNode<Group> node in nvGroups.NodeStore) {
				node.active = node.value.architectures.Any(arch => arch.active) &&
					node.value.platforms.Any(platform => platform.active) &&
					(rbSourceAndBinaries.Active || node.value.isSourceFile == rbSource.Active);
				
				if(node.active) {
					foreach (var fileData in EnumerateFiles(node.value)) {
						var file = new FileInfo(fileData.srcFile);
						// Files missing on disk add nothing to the total.
						if (File.Exists(fileData.srcFile)) {
							totalSize += file.Length;
						}
					}
				}
			}
			
			// The node fields were changed directly rather than through the store, so the view has
			// to be told to redraw.
			nvGroups.QueueDraw();
			
			lblTotalSize.Text = string.Format(Catalog.GetString("Total uncompressed size: {0}."), Quasar.Runtime.GUI.Misc.FormatBytes(totalSize));
		}
		
		/// <summary>
		/// Lazily maps each file of a group to its path on disk and its entry name in the archive.
		/// A relative name is resolved under rootPath combined with the group path, and if still
		/// relative, under the assembly's directory.
		/// </summary>
		private IEnumerable<FileData> EnumerateFiles(Group group)
		{
			foreach (var file in group.files)
			{
				string fileName = file;
				if (!System.IO.Path.IsPathRooted(fileName))
				{
					// This local shadows the field; ExpandPath chooses the first existing
					// directory among the brace alternatives.
					var rootPath = ExpandPath(this.rootPath, group.path);
					fileName = System.IO.Path.Combine(rootPath, fileName);
				}
				
				if (!System.IO.Path.IsPathRooted(fileName))
					fileName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(GetType().Assembly.Location), fileName);
				
				// Source files go flat into src, groups without a path keep the file name as
				// given, and the others reproduce the expanded group path.
				string dstFile;
				if (group.isSourceFile)
					dstFile = System.IO.Path.Combine("src", System.IO.Path.GetFileName(file));
				else if (group.path == null)
					dstFile = file;
				else
					dstFile = System.IO.Path.Combine(ExpandPath(".", group.path), file);
				
				// With base "." ExpandPath yields names such as ./lib/x86/a.dll for path
				// lib/{x64|x86}; stripping the prefix leaves lib/x86/a.dll.
				if (dstFile.StartsWith("./") || dstFile.StartsWith(".\\"))
					dstFile = dstFile.Substring(2);
				// A rooted group path, as module imports have, would give an absolute entry name,
				// so only the file name is kept; /libs/m.dll becomes m.dll.
				if (System.IO.Path.IsPathRooted(dstFile))
					dstFile = System.IO.Path.GetFileName(dstFile);
				
				yield return new FileData() { srcFile = fileName, dstFile = dstFile };
			}
		}
		
		/// <summary>
		/// Pairs a path on disk with its entry name in the archive.
		/// </summary>
		struct FileData
		{
			public string srcFile, dstFile;
		}

		/// <summary>
		/// id is matched against a group's platform attribute; name is displayed and compared with
		/// the running platform.
		/// </summary>
		[DebuggerDisplay("{id} {name}")]
		class Platform : ToggleItem
		{
			public string id;
			public string name;
		}

		[DebuggerDisplay("{id} {name}")]
		class Architecture : ToggleItem
		{
			public string id;
			public string name;
			/// <summary>
			/// Bit width; a missing arch_bits attribute defaults to the running process width.
			/// </summary>
			public int archBits;
			/// <summary>
			/// Its name is sent to the debugger in the buildplatforms command.
			/// </summary>
			public PlatformTargets platformTarget;
		}
		
		[DebuggerDisplay("{name}")]
		class Group : ToggleItem
		{
			public string name;
			public string path;
			public Platform[] platforms;
			public Architecture[] architectures;
			public string[] dependsOn;
			public List<string> files;
			/// <summary>
			/// Set only for module-import groups; groups loaded from XML keep false and therefore
			/// count as binaries.
			/// </summary>
			public bool isSourceFile;
		}
		
		
		Widget NewLabel(string markupText)
		{
			return new Label() {
				Markup = markupText,
			};
		}
		
		/// <summary>
		/// Parses the file in a fixed order. Platforms and architectures must exist before the
		/// groups, because GetPlatforms and GetArchitectures filter those fields.
		/// </summary>
		void LoadPackagingFile(string fileName)
		{
			if (!File.Exists(fileName))
				throw new ApplicationException(string.Format(Catalog.GetString("Could not find file: '{0}'!"), fileName));
			
			var variables = new Dictionary<string, string>();
			variables["ROOTPATH"] = RuntimeSystem.BaseDirectory;
			
			var xmlDoc = new XmlDocument();
			xmlDoc.Load(fileName);
			
			// The info element is required, since SelectSingleNode returns null without it.
			infoText = xmlDoc.SelectSingleNode("quasar/packaging/info").InnerXml;
			
			XmlNodeList xmlNodes;
			
			// --- platforms ---
			xmlNodes = xmlDoc.SelectNodes("quasar/packaging/platforms/platform");
			if (xmlNodes != null)
			{
				platforms = xmlNodes.Cast<XmlElement>().Select(elem => new Platform() {
					id = elem.GetAttribute("id"),
					name = elem.GetAttribute("name"),
				}).ToArray();
			}
			
			// --- predefined variables ---
			xmlNodes = xmlDoc.SelectNodes("quasar/packaging/variables/variable");
			// Variables are added in document order on top of ROOTPATH, so each one can use
			// ROOTPATH and any earlier variable. A repeated name makes Dictionary.Add throw.
			if (xmlNodes != null) {
				foreach (XmlElement elem in xmlNodes.OfType<XmlElement>()) {
					variables.Add(elem.GetAttribute("name"), 
						ExpandVariables(elem.InnerText, variables));
				}
			}
			
			
			// --- root path ---
			var xmlrootPath = xmlDoc.SelectSingleNode("quasar/packaging/root-path");
			if (xmlrootPath != null) {
				rootPath = ExpandVariables(xmlrootPath.InnerText, variables);
			}
			
			// --- architectures ---
			xmlNodes = xmlDoc.SelectNodes("quasar/packaging/architectures/architecture");
			if (xmlNodes != null) {
				// type is parsed case-insensitively into PlatformTargets, and an unknown name
				// throws. A non-numeric arch_bits makes int.Parse throw.
				architectures = xmlNodes.Cast<XmlElement>().Select(elem => new Architecture() {
					id = elem.GetAttribute("id"),
					name = elem.GetAttribute("name"),
					archBits = elem.GetAttribute("arch_bits").Length == 0 ? 
						IntPtr.Size * 8 : int.Parse(elem.GetAttribute("arch_bits")),
					platformTarget = (PlatformTargets)Enum.Parse(typeof(PlatformTargets), elem.GetAttribute("type"), true),
				}).ToArray();
			}
			
			// --- packages ---
			xmlNodes = xmlDoc.SelectNodes("quasar/packaging/group");
			if (xmlNodes != null) {
				// Assigning a new list discards the earlier groups, which is why the constructor
				// loads this first. A missing platform or architecture attribute means all loaded
				// items. An empty depends_on splits into a single empty string.
				groups = xmlNodes.Cast<XmlElement>().Select(elem => new Group() {
					name = elem.GetAttribute("name"),
					path = ExpandVariables(elem.GetAttribute("path"), variables),
					platforms = GetPlatforms(elem.GetAttribute("platform")),
					architectures = GetArchitectures(elem.GetAttribute("architecture")),
					files = elem.SelectNodes("file").Cast<XmlElement>().Select(fileElem => fileElem.GetAttribute("name")).ToList(),
					dependsOn = elem.GetAttribute("depends_on").Split(','),
				}).ToList();
			}
		}
		
		/// <summary>
		/// Copies the text between matches and substitutes each known ${NAME}; an unknown reference
		/// is dropped entirely. With ROOTPATH=/opt/q, "${ROOTPATH}/${X}/lib" becomes "/opt/q//lib".
		/// </summary>
		string ExpandVariables(string text, Dictionary<string, string> dict)
		{
			var matches = variableRegex.Matches(text);
			
			int lastStart = 0;
			StringBuilder strBuilder = new StringBuilder();
			
			foreach (Match m in matches.OfType<Match>())
			{
				strBuilder.Append(text.Substring(lastStart, m.Index - lastStart));
				string varName = m.Groups["name"].Value;
				string varValue;
				if (dict.TryGetValue(varName, out varValue)) {
					strBuilder.Append(varValue);
					lastStart = m.Index + m.Length;
					continue; // variable successfully replaced
				}
				
				// if we arrive here the variable could not be replaced
				lastStart = m.Index + m.Length;
			}
			
			// Appends the text after the last match, or the whole text when nothing matched.
			strBuilder.Append(text.Substring(lastStart, text.Length - lastStart));

			return strBuilder.ToString();
		}
		
		/// <summary>
		/// Expands paths which contain a one-of quantifier; returns the first folder that exists, otherwise the last candidate
		/// tried, or the original string if the path contains no quantifier.
		/// </summary>
		string ExpandPath(string basePath, string path)
		{
			// Each alternative rebuilds the whole path with the braced part replaced and combines
			// it with basePath. For base /r and path bin/{Debug|Release}, it tries /r/bin/Debug
			// and then /r/bin/Release.
			var matches = pathRegex.Matches(path);
			string result = path;
			
			foreach (Match m in matches.OfType<Match>()) {
				var opts = m.Groups["opts"].Value.Split('|');
				foreach (var opt in opts) {
					var strBuilder = new StringBuilder();
					strBuilder.Append(path.Substring(0, m.Index));
					strBuilder.Append(opt);
					strBuilder.Append(path.Substring(m.Index + m.Length));
					
					result = System.IO.Path.Combine(basePath, strBuilder.ToString());
					
					if (Directory.Exists(result)) {
						return result;
					}
				}
				// Only the first match is used, and the greedy regex spans from the first brace
				// pair to the last as one match.
				break;
			}
			
			return result;
		}
		
		/// <summary>
		/// Empty text means every architecture. Otherwise the ids are split on commas and matched
		/// exactly, so "x86,x64" keeps those two in loaded order, while " x64" with a space matches
		/// nothing.
		/// </summary>
		Architecture[] GetArchitectures(string text)
		{
			if (string.IsNullOrEmpty(text))
				return architectures;
			
			var archs = new HashSet<string>(text.Split(','));
			return architectures.Where(arch => archs.Contains(arch.id)).ToArray();
		}
		
		/// <summary>
		/// Same rule as GetArchitectures, applied to platform ids.
		/// </summary>
		Platform[] GetPlatforms(string text)
		{
			
			if (string.IsNullOrEmpty(text))
				return platforms;
			
			var platform = new HashSet<string>(text.Split(','));
			return platforms.Where(p => platform.Contains(p.id)).ToArray();
		}

		
		/// <summary>
		/// Shows a message and returns false when no output file is chosen or any step throws. The
		/// finally block re-enables the dialog in every case. While it works the dialog is
		/// disabled, and HandleMessageLoop keeps the window redrawing.
		/// </summary>
		public bool Commit()
		{
			if (string.IsNullOrEmpty(fileChooser.Filename))
			{
				RedshiftCore.System.ShowErrorMsg(Title, Catalog.GetString("Please select an output file!"), this);
				return false;
			}
			
			try {
				// Any extension is replaced, so out.tar becomes out.zip, and FileMode.Create
				// overwrites an existing file.
				string zipFileName = System.IO.Path.ChangeExtension(fileChooser.Filename, ".zip");
				
				// A single 128 KiB buffer is reused for every file.
				var buffer = new byte[128 * 1024];
				long sizeDone = 0;
				// A local copy, so adding the built file below changes only this denominator and
				// not the field.
				long totalSize = this.totalSize;
				
				progressBar.Visible = true;
				Sensitive = false;
				
				// Comma-separated names of the platform targets of the active architectures.
				string platforms = string.Join(",", architectures.Where(arch => arch.active).Select(arch => arch.platformTarget.ToString()));
				
				using (FileStream outFileStream = new FileStream(zipFileName, FileMode.Create, FileAccess.Write)) {
					using (var zipOutputStream = new ZipOutputStream(outFileStream)) {
						zipOutputStream.SetLevel(9);
						
						if (rbBinaries.Active || rbSourceAndBinaries.Active) {
							bool makelib = rbMakeLib.Active;
							string exePath = ((CompiledProgram)programStructure.CompiledProgram).GetFileName (makelib ? CompiledProgram.FileTypes.DynamicLinkLibrary : CompiledProgram.FileTypes.Executable);
							// Builds only when the output file is missing or older than the
							// program's source; otherwise the existing file is packed as it is.
							if (!File.Exists (exePath) || File.GetLastWriteTimeUtc (exePath) < File.GetLastWriteTimeUtc (programStructure.CompiledProgram.source_filename)) {
								IDebugger debugger = RedshiftCore.Debugger.GetCurrentSession();
								// The platform selection is sent before the build command.
								debugger.SendCmd(string.Format("buildplatforms {0}", platforms), null, false);
								if (!makelib) {
									lblTotalSize.Text = Catalog.GetString ("Making executable...");
									debugger.SendCmd (string.Format ("buildexe {0}", programStructure.CompiledProgram.source_filename), null, false);
								}
								else {
									lblTotalSize.Text = Catalog.GetString("Making library...");
									debugger.SendCmd (string.Format ("buildqlib {0}", programStructure.CompiledProgram.source_filename), null, false);
								}
							}
							// The built file goes to the archive root under its own name.
							AddFileToZip (zipOutputStream, new FileData () { srcFile = exePath, dstFile = System.IO.Path.GetFileName (exePath) }, ref sizeDone, buffer, totalSize);
							totalSize += sizeDone;
						}
						
						// Re-enumerates the files of checked groups only, so the archive matches
						// what the size label counted.
						foreach (MyTreeNode<Group> node in nvGroups.NodeStore) {
							if (node.active) {
								foreach (var file in EnumerateFiles(node.value)) {
									lblTotalSize.Text = string.Format(Catalog.GetString("Making zip file... compressing {0}"), file.dstFile);
									RuntimeSystem.HandleMessageLoop(false);
									
									AddFileToZip(zipOutputStream, file, ref sizeDone, buffer, totalSize);
								}
							}
						}

						// Finish writes the archive's central directory before the streams are
						// disposed.
						zipOutputStream.Finish();
						zipOutputStream.Close();
					}
				}
			}
			catch (Exception ex) {
				RedshiftCore.System.ShowErrorMsg(Title, Catalog.GetString("An error occurred while creating the package: " + ex.Message), this);
				return false;
			}
			finally {
				progressBar.Visible = false;
				Sensitive = true;
			}

			RedshiftCore.System.ShowErrorMsg(Title, Catalog.GetString("The zip file has successfully been created!"), this);
			return true;
		}
		
		/// <summary>
		/// Streams one file into a new entry in buffer-sized chunks. sizeDone is passed by ref, so
		/// the bar advances across the whole package. The fraction is set before each read and so
		/// shows the bytes written so far. The last pass reads 0 bytes, writes nothing and ends the
		/// loop.
		/// </summary>
		void AddFileToZip(ZipOutputStream zipOutputStream, FileData file, ref long sizeDone, byte[] buffer, long totalSize)
		{
			zipOutputStream.PutNextEntry(new ZipEntry(file.dstFile));
			
			using (FileStream inFileStream = File.OpenRead(file.srcFile)) {
				int nRead;
				
				do {
					progressBar.Fraction = (double)sizeDone / totalSize;
					RuntimeSystem.HandleMessageLoop(false);
					nRead = inFileStream.Read(buffer, 0, buffer.Length);
					zipOutputStream.Write(buffer, 0, nRead);
					sizeDone += nRead;
				} while (nRead > 0);
			}
		}
		
		/// <summary>
		/// Creates and lays out every widget field, then shows the dialog, so the window appears
		/// before the constructor fills the lists.
		/// </summary>
		protected virtual void Build()
		{
			Stetic.Gui.Initialize(this);
			
			this.Name = "Quasar.Redshift.ExportPackageDialog";
			this.Title = Catalog.GetString("Export redistributable package");
			this.Icon = Stetic.IconLoader.LoadIcon(this, "gtk-save-as", IconSize.Menu);
			this.WindowPosition = WindowPosition.CenterAlways;
			this.Modal = true;
			
			// --- dialog content ---
			VBox dialogVBox = this.VBox;
			dialogVBox.Name = "dialog1_VBox";
			dialogVBox.Spacing = 6;
			dialogVBox.BorderWidth = 2;
			
			vbox2 = new VBox();
			vbox2.Name = "vbox2";
			vbox2.Spacing = 6;
			vbox2.BorderWidth = 6;
			
			fileChooser = new FileChooserWidget(FileChooserAction.Save);
			fileChooser.Name = "fileChooser";
			fileChooser.DoOverwriteConfirmation = true;
			vbox2.Add(fileChooser);
			var fileChooserChild = (Box.BoxChild)vbox2[fileChooser];
			fileChooserChild.Position = 0;
			
			vbox3 = new VBox();
			vbox3.Name = "vbox3";
			vbox3.Spacing = 6;
			
			// - export settings -
			frame2 = new Frame();
			frame2.Name = "frame2";
			frame2.BorderWidth = 4;
			
			content1 = new Alignment(0F, 0F, 1F, 1F);
			content1.Name = "content1";
			content1.LeftPadding = 12;
			
			// Two rows by three columns: row 0 holds Make Fast EXE and Make Library, and row 1
			// holds Source, Binaries and Source and binaries.
			table1 = new Table(2, 3, false);
			table1.Name = "table1";
			table1.RowSpacing = 6;
			table1.ColumnSpacing = 6;
			
			rbBinaries = new RadioButton(Catalog.GetString("Binaries"));
			rbBinaries.CanFocus = true;
			rbBinaries.Name = "rbBinaries";
			rbBinaries.DrawIndicator = true;
			rbBinaries.UseUnderline = true;
			// A fresh group makes Binaries the head of the export-mode group, which Source and
			// Source and binaries join below.
			rbBinaries.Group = new GLib.SList(IntPtr.Zero);
			table1.Add(rbBinaries);
			var binariesChild = (Table.TableChild)table1[rbBinaries];
			binariesChild.TopAttach = 1;
			binariesChild.BottomAttach = 2;
			binariesChild.LeftAttach = 1;
			binariesChild.RightAttach = 2;
			binariesChild.YOptions = AttachOptions.Fill;
			
			rbMakeEXE = new RadioButton(Catalog.GetString("Make Fast EXE"));
			rbMakeEXE.CanFocus = true;
			rbMakeEXE.Name = "rbMakeEXE";
			rbMakeEXE.Active = true;
			rbMakeEXE.DrawIndicator = true;
			rbMakeEXE.UseUnderline = true;
			// Make Fast EXE starts a second, separate group for the build kind, which Make Library
			// joins.
			rbMakeEXE.Group = new GLib.SList(IntPtr.Zero);
			table1.Add(rbMakeEXE);
			var makeExeChild = (Table.TableChild)table1[rbMakeEXE];
			makeExeChild.YOptions = AttachOptions.Fill;
			
			rbMakeLib = new RadioButton(Catalog.GetString("Make Library"));
			rbMakeLib.CanFocus = true;
			rbMakeLib.Name = "rbMakeLib";
			rbMakeLib.DrawIndicator = true;
			rbMakeLib.UseUnderline = true;
			rbMakeLib.Group = rbMakeEXE.Group;
			table1.Add(rbMakeLib);
			var makeLibChild = (Table.TableChild)table1[rbMakeLib];
			makeLibChild.LeftAttach = 1;
			makeLibChild.RightAttach = 2;
			makeLibChild.YOptions = AttachOptions.Fill;
			
			rbSource = new RadioButton(Catalog.GetString("Source"));
			rbSource.CanFocus = true;
			rbSource.Name = "rbSource";
			rbSource.DrawIndicator = true;
			rbSource.UseUnderline = true;
			rbSource.Group = rbBinaries.Group;
			table1.Add(rbSource);
			var sourceChild = (Table.TableChild)table1[rbSource];
			sourceChild.TopAttach = 1;
			sourceChild.BottomAttach = 2;
			sourceChild.YOptions = AttachOptions.Fill;
			
			rbSourceAndBinaries = new RadioButton(Catalog.GetString("Source and binaries"));
			rbSourceAndBinaries.CanFocus = true;
			rbSourceAndBinaries.Name = "rbSourceAndBinaries";
			rbSourceAndBinaries.DrawIndicator = true;
			rbSourceAndBinaries.UseUnderline = true;
			rbSourceAndBinaries.Group = rbBinaries.Group;
			table1.Add(rbSourceAndBinaries);
			var sourceAndBinariesChild = (Table.TableChild)table1[rbSourceAndBinaries];
			sourceAndBinariesChild.TopAttach = 1;
			sourceAndBinariesChild.BottomAttach = 2;
			sourceAndBinariesChild.LeftAttach = 2;
			sourceAndBinariesChild.RightAttach = 3;
			sourceAndBinariesChild.YOptions = AttachOptions.Fill;
			
			content1.Add(table1);
			frame2.Add(content1);
			
			GtkLabel13 = new Label();
			GtkLabel13.Name = "GtkLabel13";
			GtkLabel13.LabelProp = Catalog.GetString("<b>Export settings</b>");
			GtkLabel13.UseMarkup = true;
			frame2.LabelWidget = GtkLabel13;
			vbox3.Add(frame2);
			var frame2Child = (Box.BoxChild)vbox3[frame2];
			frame2Child.Position = 0;
			frame2Child.Expand = false;
			frame2Child.Fill = false;
			
			// - platform and architecture -
			frame1 = new Frame();
			frame1.Name = "frame1";
			frame1.BorderWidth = 4;
			
			content = new Alignment(0F, 0F, 1F, 1F);
			content.Name = "content";
			content.LeftPadding = 12;
			frame1.Add(content);
			
			GtkLabel14 = new Label();
			GtkLabel14.Name = "GtkLabel14";
			GtkLabel14.LabelProp = Catalog.GetString("<b>Platform and architecture</b>");
			GtkLabel14.UseMarkup = true;
			frame1.LabelWidget = GtkLabel14;
			vbox3.Add(frame1);
			var frame1Child = (Box.BoxChild)vbox3[frame1];
			frame1Child.Position = 1;
			
			// - total size -
			lblTotalSize = new Label();
			lblTotalSize.Name = "lblTotalSize";
			lblTotalSize.Xalign = 0F;
			lblTotalSize.LabelProp = Catalog.GetString("Total uncompressed size: 0 bytes.");
			vbox3.Add(lblTotalSize);
			var totalSizeChild = (Box.BoxChild)vbox3[lblTotalSize];
			totalSizeChild.Position = 2;
			totalSizeChild.Expand = false;
			totalSizeChild.Fill = false;
			
			vbox2.Add(vbox3);
			var vbox3Child = (Box.BoxChild)vbox2[vbox3];
			vbox3Child.Position = 1;
			
			dialogVBox.Add(vbox2);
			var vbox2Child = (Box.BoxChild)dialogVBox[vbox2];
			vbox2Child.Position = 0;
			
			progressBar = new ProgressBar();
			progressBar.Name = "progressBar";
			dialogVBox.Add(progressBar);
			var progressBarChild = (Box.BoxChild)dialogVBox[progressBar];
			progressBarChild.Position = 1;
			progressBarChild.Expand = false;
			progressBarChild.Fill = false;
			
			// --- action area ---
			HButtonBox actionArea = this.ActionArea;
			actionArea.Name = "dialog1_ActionArea";
			actionArea.Spacing = 10;
			actionArea.BorderWidth = 5;
			actionArea.LayoutStyle = ButtonBoxStyle.End;
			
			btInfo = new Button();
			btInfo.CanFocus = true;
			btInfo.Name = "btInfo";
			btInfo.UseUnderline = true;
			btInfo.Label = Catalog.GetString("Info");
			this.AddActionWidget(btInfo, 0);
			var infoChild = (ButtonBox.ButtonBoxChild)actionArea[btInfo];
			infoChild.Expand = false;
			infoChild.Fill = false;
			
			buttonCancel = new Button();
			buttonCancel.CanDefault = true;
			buttonCancel.CanFocus = true;
			buttonCancel.Name = "buttonCancel";
			buttonCancel.UseStock = true;
			buttonCancel.UseUnderline = true;
			buttonCancel.Label = "gtk-cancel";
			// -6 and -5 are GTK's Cancel and Ok response ids.
			this.AddActionWidget(buttonCancel, -6);
			var cancelChild = (ButtonBox.ButtonBoxChild)actionArea[buttonCancel];
			cancelChild.Position = 1;
			cancelChild.Expand = false;
			cancelChild.Fill = false;
			
			buttonOk = new Button();
			buttonOk.CanDefault = true;
			buttonOk.CanFocus = true;
			buttonOk.Name = "buttonOk";
			buttonOk.UseStock = true;
			buttonOk.UseUnderline = true;
			buttonOk.Label = "gtk-ok";
			this.AddActionWidget(buttonOk, -5);
			var okChild = (ButtonBox.ButtonBoxChild)actionArea[buttonOk];
			okChild.Position = 2;
			okChild.Expand = false;
			okChild.Fill = false;
			
			if (this.Child != null) {
				this.Child.ShowAll();
			}
			this.DefaultWidth = 492;
			this.DefaultHeight = 555;
			// Hidden after ShowAll, so the bar stays out of sight until Commit shows it.
			progressBar.Hide();
			this.Show();
		}
	}
}
