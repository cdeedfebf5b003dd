using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.InteropServices;


#if OPENGL
using OpenTK;
using System.Runtime.CompilerServices;
#endif

using Gtk;
using GLib;
using Mono.Unix;
using Quasar.Redshift;
using System.Net;
using System.Text;
using Quasar.Redshift.Core;
using Quasar.Redshift.WebSvc.LoginService;
using Quasar.Redshift.WebSvc.EvolutionService;
using Mono.TextEditor;
using System.Text.RegularExpressions;
using System.Linq;
using System.Drawing.Imaging;

namespace Quasar.Redshift.Core {
    public class SystemManager {
        static OS operating_system;
        public CookieContainer CookingContainer = new CookieContainer();
        private RecentData recent_data;
        private bool hasSession;
        private string licenseKey;
        private bool licenseKeyRetrieved;
        public Dictionary<string, FileDialogRecentData> fileDialogRecentData = new Dictionary<string, FileDialogRecentData>();

        /// <summary>
        /// Constructs the system manager
        /// </summary>
        public SystemManager()
        {
            recent_data = new Gtk.RecentData();
            recent_data.AppName = "Quasar.Redshift";
            recent_data.AppExec = GetExecutablePathName();
            recent_data.MimeType = "text/*";
        }

        /// <summary>
        /// Detects the operating system
        /// </summary>
        static SystemManager()
        {
            if (Path.DirectorySeparatorChar == '\\') {
                operating_system = OS.Windows;
			} else if (SystemManager.IsRunningOnMac ()) {
				operating_system = OS.Mac;
            } else if(Environment.OSVersion.Platform == PlatformID.Unix) {
                operating_system = OS.X11;
            } else {
				operating_system = OS.Other;
			}
        }

		public static OS OperatingSystem
		{
			get { return operating_system; }
		}

        // default home dir
        public string DefaultDialogDirectory {
            get {
                return System.Environment.GetFolderPath(
                    Environment.SpecialFolder.Personal);
            }
        }

        // gtk recent data
        public Gtk.RecentData RecentData {
            get {
                return recent_data;
            }
        }

        // detect case the sensitivity of filenames on OS
        public bool IsFilenameCaseSensitive {
            get {
                return (OperatingSystem != OS.Windows);
            }
        }


        /// <summary>
        /// Gets the directory to show in the file dialog
        /// </summary>
        public string GetDialogDirectory(string ext)
        {
            if (RedshiftCore.DirectoryBrowser.IsExtensionVisible(ext)) {
                return RedshiftCore.DirectoryBrowser.Directory;
            } else {
                FileDialogRecentData rdata;
                if (fileDialogRecentData.TryGetValue(ext, out rdata) && Directory.Exists(rdata.lastDirectory))
                    return rdata.lastDirectory;
            }
            return RedshiftCore.DirectoryBrowser.Directory;
        }


        /// <summary>
        /// Gets the executable pathname.
        /// </summary>
        /// <returns>
        /// The executable pathname.
        /// </returns>
        public string GetExecutablePathName ()
        {
            string result = Environment.GetCommandLineArgs () [0];

            result = Path.GetFullPath (result);
            return result;
        }

        /// <summary>
        /// Gets the directory of the executable program.
        /// </summary>
        /// <returns>
        /// The executable directory.
        /// </returns>
        public string GetExecutableDir ()
        {
            return Path.GetDirectoryName (GetExecutablePathName ());
        }

        /// <summary>
        /// Gets the directory of this assembly.
        /// </summary>
        /// <returns>
        /// The assembly directory.
        /// </returns>
        public string GetAssemblyDir()
        {
            return Path.GetDirectoryName(typeof(SystemManager).Assembly.Location);
        }

        /// <summary>
        /// Gets the operating system.
        /// </summary>
        /// <returns>
        /// The operating system.
        /// </returns>
        public static OS GetOperatingSystem ()
        {
            return operating_system;
        }

		/// <summary>
		/// Determines whether this instance is running on mac.
		/// </summary>
		/// <returns>
		/// <c>true</c> if the instance is running on mac; otherwise, <c>false</c>.
		/// </returns>
		static bool IsRunningOnMac ()
		{
			IntPtr buf = IntPtr.Zero;
			try {
				buf = Marshal.AllocHGlobal (8192);

				// This is a hacktastic way of getting sysname from uname () 
				if (uname (buf) == 0) {
					string os = Marshal.PtrToStringAnsi (buf);
					if (os == "Darwin")
						return true;
				}
			} catch {
			} finally {
				if (buf != IntPtr.Zero)
					Marshal.FreeHGlobal (buf);
			}
			return false;
		}

		[DllImport ("libc")]
		static extern int uname (IntPtr buf);

        /// <summary>
        /// Compares two pathnames
        /// </summary>
        public bool CompareFilenames(string pathA, string pathB)
        {
            StringComparison comparison = OperatingSystem == Core.OS.Windows ?
                StringComparison.InvariantCultureIgnoreCase : StringComparison.InvariantCulture;

            // Paths may differ in the way they are represented on disk, so expand all the way
            string fullA = Path.GetFullPath(pathA);
            string fullB = Path.GetFullPath(pathB);

            // If the paths are still equal, return true
            return (String.Compare(fullA, fullB, comparison) == 0);
        }

        /// <summary>
        /// Converts the absolute file path to path relative to the specified folder
        /// </summary>
        public string GetRelativePath(string filespec, string folder)
        {
            Uri pathUri = new Uri(filespec);

            string folder2 = folder;
            char dirSep = Path.DirectorySeparatorChar;
            if (!folder2.EndsWith(dirSep.ToString())) {
                folder += Path.DirectorySeparatorChar;
            }
            Uri folderUri = new Uri(folder);
            return Uri.UnescapeDataString(folderUri.MakeRelativeUri(pathUri).ToString().Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Compares two directory names
        /// </summary>
        public bool CompareDirectoryNames(string dir1, string dir2) {
            return CompareFilenames(dir1, dir2);
        }

        #region Assembly Attribute Accessors

        /// <summary>
        /// Gets the Copyright attribute from the current assembly
        /// </summary>
        internal string AssemblyCopyright {
            get {
                object[] attributes;

                attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(
                    typeof(AssemblyCopyrightAttribute), false);

                if (attributes.Length == 0)
                    return(String.Empty);

                return((AssemblyCopyrightAttribute)attributes[0]).Copyright;
            }
        }

        public string GetDirectory(string dir, bool raiseException = true)
        {
            if (!Path.IsPathRooted(dir)) {
                if (Directory.Exists(dir))
                    return Path.GetFullPath(dir);
                else {
                    dir = Path.GetFullPath(Path.Combine(
                        Path.GetDirectoryName(typeof(SystemManager).Assembly.Location), dir));
                }
            }

            if (raiseException && !Directory.Exists(dir))
                throw new ApplicationException(string.Format("Directory not found: '{0}'!", dir));

            return dir;
        }
#endregion

        #region Error Presentation
        public void ShowInfoMsg(string primary, string errorMsg, Gtk.Window parent = null)
        {
            string secondary = GLib.Markup.EscapeText(errorMsg);
            string message_format = string.Format("<span weight=\"bold\" size=\"larger\">{0}</span>\n\n{1}",
                GLib.Markup.EscapeText(primary), secondary);
            MessageDialog md = new MessageDialog(parent ?? RedshiftCore.MainWindow, Gtk.DialogFlags.Modal | Gtk.DialogFlags.DestroyWithParent,
                Gtk.MessageType.Info, Gtk.ButtonsType.None, true, message_format);
            md.WindowPosition = Gtk.WindowPosition.CenterAlways;
            md.AddButton(Gtk.Stock.Ok, ResponseType.Ok);
            md.DefaultResponse = ResponseType.Ok;
            md.Run();
            md.Destroy();
        }

        public void ShowErrorMsg (string primary, string errorMsg, Gtk.Window parent = null)
        {
            string secondary = GLib.Markup.EscapeText(errorMsg);
            string message_format = string.Format("<span weight=\"bold\" size=\"larger\">{0}</span>\n\n{1}",
                GLib.Markup.EscapeText(primary), secondary);
            MessageDialog md = new MessageDialog (parent ?? RedshiftCore.MainWindow,
                DialogFlags.Modal | DialogFlags.DestroyWithParent,
                MessageType.Question, ButtonsType.None,
                true, message_format);
            md.WindowPosition = Gtk.WindowPosition.CenterAlways;
            md.AddButton(Gtk.Stock.Ok, ResponseType.Ok);
            md.DefaultResponse = ResponseType.Ok;
            md.Run ();
            md.Destroy ();
        }
        #endregion

        public void ShowFormattedErrorMsg(string primary, string errorMsg, string fullErrorMsg, bool bugreportButton = true, Gtk.Window parent = null)
        {
            string secondary = errorMsg;
            string message_format = string.Format("<span weight=\"bold\" size=\"larger\">{0}</span>\n\n{1}",
                GLib.Markup.EscapeText(primary), secondary);
            MessageDialog md = new MessageDialog (parent ?? RedshiftCore.MainWindow, DialogFlags.Modal | DialogFlags.DestroyWithParent,
                MessageType.Question, ButtonsType.None,
                true, "{0}", message_format);
            md.SecondaryUseMarkup = true;
            md.AddButton(Gtk.Stock.Ok, ResponseType.Ok);
            if (bugreportButton)
                md.AddButton("Submit bug report", ResponseType.Reject);
            md.DefaultResponse = ResponseType.Ok;

            int responseId = md.Run();
            if (responseId == (int)ResponseType.Reject) {
                StringBuilder bugMsg = new StringBuilder();
                bugMsg.Append("Quasar Redshift Bug report  \n");
                bugMsg.Append("----------------------------\n");
                bugMsg.AppendFormat("User name:      {0}\n", System.Environment.UserName);
                bugMsg.AppendFormat("User domain:    {0}\n", System.Environment.UserDomainName);
                bugMsg.AppendFormat("Quasar version: {0} - build date (Redshift) {1} - {2}-bit\n", typeof(RuntimeSystem).Assembly.GetName().Version.ToString(),
                    RuntimeSystem.GetBuildDate(), 8 * System.IntPtr.Size);
                bugMsg.AppendFormat("OS:             {0} - {1}\n", RuntimeSystem.Platform.ToString(), System.Environment.OSVersion.VersionString);
                bugMsg.AppendLine();
                bugMsg.AppendLine(primary);
                bugMsg.AppendLine();
                bugMsg.AppendLine(fullErrorMsg);
                
                try {
                    WaitCursor();
                    CreateWebsvcSession();
                    Quasar.Redshift.WebSvc.BugReportService.BugReportService service = 
                        new Quasar.Redshift.WebSvc.BugReportService.BugReportService();
                    service.CookieContainer = CookingContainer;
                    service.SubmitReport(bugMsg.ToString(), string.Empty);
                    RedshiftCore.System.DefaultCursor();
                    RedshiftCore.System.ShowErrorMsg("Bug report submission", "Thank you for submitting this bug report!", null);


                } catch (Exception e) {
                    RedshiftCore.System.ShowErrorMsg("Error sending email, eh, I guess you will have to do it manually...", e.Message, null);

                } finally {
                    DefaultCursor();
                }
            }

            md.Destroy();
        }

         /// <summary>
        /// Gets the version string.
        /// </summary>
        /// <returns>
        /// The version string.
        /// </returns>
        public string GetRedshiftVersionString()
        {
            Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return string.Format("{0}.{1}", version.Major, 
                version.Minor == 0 ? (int)((version.Build - 4015) / 121.75) : version.Minor);
        }

        /// <summary>
        /// Gets the home directory.
        /// </summary>
        /// <returns>
        /// The home directory.
        /// </returns>
        public string GetHomeDir ()
        {
            return Environment.GetFolderPath (Environment.SpecialFolder.Personal);
        }

        /// <summary>
        /// Creates a login session for the Quasar web services.
        /// </summary>
        /// <param name="loginService">Login service to use; a new one is created when null.</param>
        public void CreateWebsvcSession(LoginService loginService = null)
		{
            if (hasSession) return;

            if (loginService == null) {
                loginService = new LoginService();
                loginService.CookieContainer = CookingContainer;
            }

            loginService.CreateSession(System.Environment.UserName,
                                       System.Environment.UserDomainName,
                                       typeof(RuntimeSystem).Assembly.GetName().Version.ToString(),
                                       RuntimeSystem.GetBuildDate(),
                                       typeof(RedshiftCore).Assembly.GetName().Version.ToString(),
                                       RuntimeSystem.GetBuildDate(),
                                       RuntimeSystem.Platform.ToString(),
                                       System.Environment.OSVersion.VersionString);

			MachineInfo minfo = Remoting.Server.LocalHostInfo();
			loginService.RegisterCPU(minfo.cpu.cpuName, "", "", minfo.cpu.archBits, minfo.cpu.numCPUcores, minfo.cpu.totalMemory);
			foreach(var dev in Remoting.Server.LocalHostInfo().computationDevices)
			{
				switch(dev.target)
				{
					case ModuleTargets.CUDA:
					case ModuleTargets.OpenCL:
                        loginService.RegisterGPU(dev.name, 
                                                 string.Format("[{0}] {1}", dev.target.ToString(), dev.driverVersion),
                                                 minfo.cpu.archBits, 
                                                 string.Format("[{0}] {1}", dev.vendor, dev.shortName), 
                                                 dev.totalMemory);
						break;
				}
			}

            hasSession = true;
        }


        public void SubmitHelpFeedback(string helpPageName, string helpFileName, int lineNumber, string additionalInfo)
        {
            CreateWebsvcSession();
            Quasar.Redshift.WebSvc.BugReportService.BugReportService service =
                    new Quasar.Redshift.WebSvc.BugReportService.BugReportService();
            service.CookieContainer = CookingContainer;
            service.SubmitHelpFeedback(helpPageName, helpFileName, lineNumber, additionalInfo);
        }

        public void SubmitProfilingReport(string csvText, byte[] qprofData)
        {
            CreateWebsvcSession();
            Quasar.Redshift.WebSvc.EvolutionService.EvolutionService service = new Quasar.Redshift.WebSvc.EvolutionService.EvolutionService();
            service.CookieContainer = CookingContainer;
            service.SubmitReport(csvText, qprofData);
        }

		public string QueryLicenseKey()
		{
			if(licenseKeyRetrieved)
				return licenseKey;
			
			try
			{
				LoginService service = new LoginService();
				service.Timeout = 500;
				service.CookieContainer = CookingContainer;
				
				byte[] key = service.GetLicenseCode ();
				licenseKey = key != null ? Encoding.UTF8.GetString (key) : null;
				licenseKeyRetrieved = true;
			}
			catch(System.TimeoutException)
			{
				licenseKeyRetrieved = false;
				licenseKey = "[timeout occurred]";
			}
			catch(Exception) 
			{
				licenseKeyRetrieved = false;
				licenseKey = "[error occurred]";
			}

			return licenseKey;
		}

        public void Logoff()
        {
            try {
                LoginService service = new LoginService();
                service.CookieContainer = CookingContainer;
                service.Logoff();
            } catch (Exception) {
                // some error occured while logging off has occurred.
                // perhaps no network connection was available?
                // do not send error message to console here
            }
        }

        #region Dialogs
        public bool ConfirmOverwrite(FileChooserDialog fcd, string file)
        {
            string labelText = 
            "<span weight=\"bold\" size=\"larger\">" +
            Catalog.GetString("A file named \"{0}\" already exists. Do you want to replace it?") +
            "</span>\n\n" + Catalog.GetString("The file already exists in \"{1}\". Replacing it will overwrite its contents.");
            string message = string.Format(labelText, 
                System.IO.Path.GetFileName(file),
                fcd.CurrentFolder);
            MessageDialog mb = new MessageDialog(
                fcd,                                    // parent window
                DialogFlags.Modal | DialogFlags.DestroyWithParent, // dialog flags
                MessageType.Question,                   // message type
                ButtonsType.None,                       // button layout
                true,                                   // use_markup
                message);                               // message text

            mb.AddButton(Stock.Cancel, (int)ResponseType.Cancel);
            mb.AddButton(Stock.Save, (int)ResponseType.Ok);
            mb.DefaultResponse = ResponseType.Cancel;
            mb.AlternativeButtonOrder = new int[] { (int)ResponseType.Ok, (int)ResponseType.Cancel };

            int responseId = mb.Run();
            mb.Destroy();

            return (responseId == (int)ResponseType.Ok);
        }

        /// <summary>
        /// Asks the user for confirmation using our graphical user interface dialog
        /// </summary>
        public bool ConfirmWithDialog(string message, string title = null, Gtk.Window parent = null)
        {
            // show confirm dialog
            MessageDialog md = new MessageDialog(
                parent ?? RedshiftCore.MainWindow,             // parent window
                DialogFlags.Modal | DialogFlags.DestroyWithParent, // dialog flags
                Gtk.MessageType.Question,                       // message type
                ButtonsType.None,                               // button layout
                true,                                           // use_markup
                message);                                       // message text

            md.Title = title ?? Catalog.GetString("Quasar Redshift");
            md.AddButton(Gtk.Stock.Cancel, (int)ResponseType.Cancel);
            md.AddButton(Gtk.Stock.Ok, (int)ResponseType.Yes);
            md.DefaultResponse = ResponseType.Cancel;
            md.AlternativeButtonOrder = new int[] { (int)ResponseType.Yes, (int)ResponseType.Cancel };

            int responseId = md.Run();
            md.Destroy();

            return (responseId == (int)ResponseType.Yes);
        }

        public bool ShowBrowseFolderDialog(string title, ref string path, Gtk.Window parent = null)
        {
            Gtk.FileChooserDialog folderDialog = new Gtk.FileChooserDialog(title,
                parent ?? RedshiftCore.MainWindow, Gtk.FileChooserAction.SelectFolder,
                    Gtk.Stock.Cancel, Gtk.ResponseType.Cancel,
                    Gtk.Stock.Ok, Gtk.ResponseType.Ok);

            if(!String.IsNullOrEmpty(path))
                folderDialog.SetCurrentFolder(path);

            int response = folderDialog.Run();
            if (response == (int)Gtk.ResponseType.Ok) {
                path = folderDialog.Filename;
                folderDialog.Destroy();
                return true;

            } else {
                folderDialog.Destroy();
                return false;

            }
        }

        public bool ShowSaveFileDialog(string title, Gtk.FileFilter[] filters, string defaultExtension, ref string fileName,
            Gtk.Window parent = null, Predicate<string> fileNameValidator = null)
        {
            Gtk.FileChooserDialog fcd = new Gtk.FileChooserDialog(title,
                parent ?? RedshiftCore.MainWindow, Gtk.FileChooserAction.Save,
                    Gtk.Stock.Cancel, Gtk.ResponseType.Cancel,
                    Gtk.Stock.Save, Gtk.ResponseType.Ok);

            fcd.DoOverwriteConfirmation = true;
            fcd.AlternativeButtonOrder = new int[] {(int)ResponseType.Ok, (int)ResponseType.Cancel};

            // initial filename
            if (!string.IsNullOrEmpty(fileName)) {
                fcd.SetFilename(fileName);
                if(!Path.IsPathRooted(fileName))
                    fcd.SetCurrentFolder(RedshiftCore.System.GetDialogDirectory(defaultExtension));
            } else {
                fcd.SetCurrentFolder(RedshiftCore.System.GetDialogDirectory(defaultExtension));
            }            

            foreach (var filter in filters)
                fcd.AddFilter(filter);

            FileFilter allFileFilter = new FileFilter();
            allFileFilter.Name = Catalog.GetString("All files");
            allFileFilter.AddPattern("*.*");
            fcd.AddFilter(allFileFilter);

            // choose file extension filter based on previous selection
            FileDialogRecentData rdata;
            if (fileDialogRecentData.TryGetValue(defaultExtension, out rdata)) {
                foreach (var filter in fcd.Filters.Take(fcd.Filters.Length - 1)) {
                    if (filter.Filter(
                        new FileFilterInfo {
                          DisplayName = string.Format("file{0}", rdata.lastExtension),
                          Contains = FileFilterFlags.DisplayName
                        })) {
                        fcd.Filter = filter;
                    }
                }
            }

            // filename confirmation
            fcd.ConfirmOverwrite += delegate(object eventSender, ConfirmOverwriteArgs eventArgs) {
                if (ConfirmOverwrite(fcd, fcd.Filename))
                    eventArgs.RetVal = FileChooserConfirmation.AcceptFilename;
                else
                    eventArgs.RetVal = FileChooserConfirmation.SelectAgain;
            };

            // show dialog
            while (fcd.Run() == (int)ResponseType.Ok) {
                fileName = fcd.Filename;

                // filename validation
                if(fileNameValidator != null && !fileNameValidator(fileName)) {
                    ShowErrorMsg(Catalog.GetString("Invalid characters found in filename."), 
                        Catalog.GetString("Please select another filename!"), fcd);                    
                    continue;
                }

                // check if filename is in given format
                if (string.IsNullOrEmpty(Path.GetExtension(fileName))) {
                    Match m = Regex.Match(fcd.Filter.Name, @"\*\.(?<ext>\w+)");
                    if (m.Success) {
                        fileName = string.Format("{0}.{1}", fileName, m.Groups["ext"].Value);
                    } else {
                        fileName = string.Format("{0}{1}", fileName, defaultExtension);
                    }
                    
                    fcd.CurrentName = Path.GetFileName(fileName);

                    // check if file exists in selected directory and ask for rewrite
                    if (File.Exists(fileName) && ConfirmOverwrite(fcd, fileName)==false)
                        continue; // show file dialog again
                }

                // save recent data
                fileDialogRecentData[defaultExtension] = new FileDialogRecentData() {
                    lastExtension = Path.GetExtension(fileName),
                    lastDirectory = fcd.CurrentFolder
                };
                
                fcd.Destroy();
                return true;
            }

            fileName = null;
            fcd.Destroy();
            return false;
        }

		public bool ShowOpenFileDialog (string title, Gtk.FileFilter[] filters, string defaultExtension, ref string fileName)
		{
			// choose initial dir based on defaultExtension
			string initialDir = RedshiftCore.System.GetDialogDirectory(defaultExtension);
            Gtk.FileChooserDialog fcd = new Gtk.FileChooserDialog (title, RedshiftCore.MainWindow.Window,
			    Gtk.FileChooserAction.Open,
			    Gtk.Stock.Cancel, Gtk.ResponseType.Cancel,
			    Gtk.Stock.Open, Gtk.ResponseType.Ok);
			foreach (var filter in filters)
				fcd.AddFilter (filter);
			var allFileFilter = new Gtk.FileFilter();
			allFileFilter.Name = Catalog.GetString("All files");
			allFileFilter.AddPattern("*.*");
			fcd.AddFilter(allFileFilter);

			// choose file extension filter based on previous selection
			FileDialogRecentData rdata;
			if (fileDialogRecentData.TryGetValue(defaultExtension, out rdata)) {
				foreach (var filter in fcd.Filters.Take(fcd.Filters.Length - 1)) {
					if (filter.Filter (
                        new Gtk.FileFilterInfo {
							DisplayName = string.Format("file{0}", rdata.lastExtension),
							Contains = FileFilterFlags.DisplayName
						})) {
						fcd.Filter = filter;
						break;
					}
				}
			}

            fcd.AlternativeButtonOrder = new int[] { (int)ResponseType.Ok, (int)ResponseType.Cancel };
            fcd.SetCurrentFolder(initialDir);
            fcd.SelectMultiple = false;
			if (!string.IsNullOrWhiteSpace (fileName)) {
				fcd.SetFilename (fileName);
			}

            int response = fcd.Run();
			if (response == (int)Gtk.ResponseType.Ok) {
				fileName = fcd.Filename;
				fileDialogRecentData[defaultExtension] = new FileDialogRecentData() {
					lastExtension = Path.GetExtension(fileName),
					lastDirectory = fcd.CurrentFolder
				};
				fcd.Destroy();
				return true;

			} else {
				fcd.Destroy();
				fileName = null;
				return false;

            }
        }

        public bool ShowOpenFileDialog(string title, Gtk.FileFilter[] filters, string defaultExtension, out string[] fileNames)
        {
            // choose initial dir based on defaultExtension
            string initialDir = RedshiftCore.System.GetDialogDirectory(defaultExtension);
            Gtk.FileChooserDialog fcd = new Gtk.FileChooserDialog(title, RedshiftCore.MainWindow.Window,
                Gtk.FileChooserAction.Open,
                Gtk.Stock.Cancel, Gtk.ResponseType.Cancel,
                Gtk.Stock.Open, Gtk.ResponseType.Ok);
            foreach (var filter in filters)
                fcd.AddFilter(filter);
            var allFileFilter = new Gtk.FileFilter();
            allFileFilter.Name = Catalog.GetString("All files");
            allFileFilter.AddPattern("*.*");
            fcd.AddFilter(allFileFilter);

            // choose file extension filter based on previous selection
            FileDialogRecentData rdata;
            if (fileDialogRecentData.TryGetValue(defaultExtension, out rdata)) {
                foreach (var filter in fcd.Filters.Take(fcd.Filters.Length - 1)) {
                    if (filter.Filter(
                        new Gtk.FileFilterInfo {
                            DisplayName = string.Format("file{0}", rdata.lastExtension),
                            Contains = FileFilterFlags.DisplayName
                        })) {
                        fcd.Filter = filter;
                    }
                }
            }

            fcd.AlternativeButtonOrder = new int[] { (int)ResponseType.Ok, (int)ResponseType.Cancel };
            fcd.SetCurrentFolder(initialDir);
            fcd.SelectMultiple = true;
            int response = fcd.Run();
            if (response == (int)Gtk.ResponseType.Ok) {
                fileNames = fcd.Filenames;
                if (fileNames.Length > 0) {
                    fileDialogRecentData[defaultExtension] = new FileDialogRecentData() {
                        lastExtension = Path.GetExtension(fileNames[0]),
                        lastDirectory = fcd.CurrentFolder
                    };
                }

                fcd.Destroy();
                return true;

            } else {
                fcd.Destroy();
                fileNames = null;
				return false;
            }
        }

        public FileFilter[] GetImageCodecFilters()
        {
            ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();
            Gdk.PixbufFormat[] formats = Gdk.Pixbuf.Formats;
                
            List<FileFilter> filters = new List<FileFilter>();            
            HashSet<string> alreadyRegisteredExtensions = new HashSet<string>();
            foreach (var encoder in encoders) {
                string fileTypeName = encoder.CodecName.Substring(8).Replace("Codec", "Files").Trim();

                FileFilter filter = new FileFilter();
                foreach (var ext in encoder.FilenameExtension.ToLower().Split(new char[] { ';' })) {
                    filter.AddPattern(ext);
                    alreadyRegisteredExtensions.Add(ext);
                }
                filter.Name = string.Format("{0} ({1})", fileTypeName, encoder.FilenameExtension.ToLower());
                filters.Add(filter);
            }

            foreach (var format in formats) {
                string fileTypeName = format.Description;

                FileFilter filter = new FileFilter();
                StringBuilder sb = new StringBuilder();
                bool alreadyRegistered = false;
                foreach (var ext in format.Extensions) {
                    if (sb.Length > 0)
                        sb.Append(';');
                    string ext2 = "*." + ext.ToLower();
                    if (alreadyRegisteredExtensions.Contains(ext2)) {
                        filter.Dispose();
                        alreadyRegistered = true;
                        break;
                    }
                    
                    filter.AddPattern(ext2);
                    sb.Append(ext2);
                }
                if (alreadyRegistered)
                    continue;
                filter.Name = string.Format("{0} ({1})", fileTypeName, sb.ToString());
                filters.Add(filter);
            }

            return filters.ToArray();
        }

        public List<FileFilter> GetFileOpenFilters()
        {
            // add multi-format filter
            List<FileFilter> allfilters = new List<FileFilter>();
            FileFilter filter = new FileFilter();
            filter.AddPattern("*.q");
            filter.AddPattern("*.qd");
            filter.AddPattern("*.qprof");
            filter.AddPattern("*.qacc");
            filter.AddPattern("*.qfig");
            filter.Name = Catalog.GetString("All quasar files");
            allfilters.Add(filter);            
            
            // add C/C++ source file filter
            filter = new FileFilter();
            filter.AddPattern("*.c");
            filter.AddPattern("*.cpp");
            filter.AddPattern("*.cxx");
            filter.AddPattern("*.cu");
            filter.Name = Catalog.GetString("CUDA/C/C++ source files");
            allfilters.Add(filter);
          
            // add header file filter
            filter = new FileFilter();
            filter.AddPattern("*.h");
            filter.AddPattern("*.hpp");
            filter.AddPattern("*.hxx");
            filter.AddPattern("*.cuh");
            filter.Name = Catalog.GetString("CUDA/C/C++ header files");
            allfilters.Add(filter);          
          
            // add python file filter
            filter = new FileFilter();
            filter.AddPattern("*.py");
            filter.Name = Catalog.GetString("Python files");
            allfilters.Add(filter);

            // add profiling file filter
            filter = new FileFilter();
            filter.AddPattern("*.qprof");
            filter.AddPattern("*.qacc");
            filter.Name = Catalog.GetString("Quasar profiling files");
            allfilters.Add(filter);

            // add data file filter
            filter = new FileFilter();
            filter.AddPattern("*.qd");
            filter.Name = Catalog.GetString("Quasar data files");
            allfilters.Add(filter);

            // add figure file filter
            filter = new FileFilter();
            filter.AddPattern("*.qfig");
            filter.Name = Catalog.GetString("Quasar figures");
            allfilters.Add(filter);

            return allfilters;
        }

        public FileFilter GetFileFilterForExtension(string fileExt)
        {
          FileFilter filter = null;
          switch(fileExt)
          {
          case ".q":
            filter = new FileFilter();
            filter.AddPattern("*.q");
            filter.Name = Catalog.GetString("Quasar files");
            break;
          case ".c":
          case ".cpp":
          case ".cxx":
          case ".cu":
          case ".h":
          case ".hpp":
          case ".hxx":
          case ".cuh":
            filter = new FileFilter();
            filter.AddPattern("*.c");
            filter.AddPattern("*.cpp");
            filter.AddPattern("*.cxx");
            filter.AddPattern("*.cu");
            filter.AddPattern("*.h");
            filter.AddPattern("*.hpp");
            filter.AddPattern("*.hxx");
            filter.AddPattern("*.cuh");
            filter.Name = Catalog.GetString("CUDA/C/C++ source/header files");
            break;
          case ".py":
            filter = new FileFilter();
            filter.AddPattern("*.py");
            filter.Name = Catalog.GetString("Python files");
            break;
          }
          return filter;
        }

        #endregion

        #region Cursors
        /// <summary>
        /// Sets the cursor style to indicate waiting for Gtk+ window
        /// </summary>
        public void WaitCursor()
        {
            if (RedshiftCore.MainWindow != null && RedshiftCore.MainWindow.Window.GdkWindow != null)
                RedshiftCore.MainWindow.Window.GdkWindow.Cursor = new Gdk.Cursor(Gdk.CursorType.Watch);
        }

        public void DefaultCursor()
        {
            if (RedshiftCore.MainWindow != null && RedshiftCore.MainWindow.Window.GdkWindow != null)
                RedshiftCore.MainWindow.Window.GdkWindow.Cursor = new Gdk.Cursor(Gdk.CursorType.Arrow);
        }
        #endregion

        #region Clipboard
        public void CopyTextToClipboard(string text)
        {
            Gtk.Clipboard clipboard = Gtk.Clipboard.Get(Gdk.Selection.Clipboard);
            clipboard.Text = text;
        }

        public string ReadTextFromClipboard()
        {
            string clipboardContent = string.Empty;
            Gtk.Clipboard clipboard = Gtk.Clipboard.Get(Gdk.Selection.Clipboard);
            clipboardContent = clipboard.WaitForText();
            return clipboardContent;
        }
        #endregion

        #region TextEditor
        public void SetTextEditorOptions(TextEditor textEditor)
        {
            string defaultEditorFont = (string)RedshiftCore.Settings["EDITOR_DEFAULTFONT"];
            if (!defaultEditorFont.Contains(' ')) {
                // set to default if unknown format
                defaultEditorFont = "MONO 10";
                RedshiftCore.Settings["EDITOR_DEFAULTFONT"] = defaultEditorFont;
            }

            double lineHeight;
            if (!double.TryParse((string)RedshiftCore.Settings["EDITOR_LINEHEIGHT"], out lineHeight) || lineHeight < 0.5 || lineHeight > 2.0) {
                lineHeight = 1.3;
            }

            textEditor.Options.ColorScheme = RedshiftCore.Workspace.ColorThemeName;
            textEditor.Options.FontName = defaultEditorFont;
            textEditor.Options.HighlightCaretLine = (bool)RedshiftCore.Settings["EDITOR_HIGHLIGHT_CARETLINE"];
            textEditor.Options.HighlightMatchingBracket = (bool)RedshiftCore.Settings["EDITOR_HIGHLIGHT_MATCHINGBRACKET"];
            textEditor.Options.ShowEolMarkers = (bool)RedshiftCore.Settings["EDITOR_SHOW_EOLMARKERS"];
            textEditor.Options.ShowLineNumberMargin = (bool)RedshiftCore.Settings["EDITOR_SHOW_LINENUMBERS"];
            textEditor.Options.ShowSpaces = (bool)RedshiftCore.Settings["EDITOR_SHOW_WHITESPACE"];
            textEditor.Options.ShowTabs = (bool)RedshiftCore.Settings["EDITOR_SHOW_WHITESPACE"];
            textEditor.Options.ShowFoldMargin = (bool)RedshiftCore.Settings["EDITOR_ENABLE_FOLDING"];
            textEditor.Options.ShowInvalidLines = false;
            textEditor.Options.LineHeight = lineHeight;
        }
        #endregion

        #region MISC

        public string GetApplicationDir()
        {
            return RuntimeSystem.GetApplicationDir();
        }


        public void LogException(Exception ex)
        {

        }

        internal string LocateApplicationFile(string file) {
            string dir = Path.Combine(GetExecutableDir(), file);

            if (System.IO.File.Exists(dir)) 
                return dir;

            return Path.Combine(GetApplicationDir(), file);
        }
        #endregion

        public bool HasFileExtension(string fileName, string ext) {
            string fn_ext = Path.GetExtension(fileName);

            if (Quasar.RuntimeSystem.Platform == RuntimeSystem.Platforms.Windows) {
                return (string.Compare(fn_ext, ext, true) == 0);
            } else {
                return (string.Compare(fn_ext, ext) == 0);
            }
        }

        public bool IsGitVersion()
        {
            string dir = RedshiftCore.System.GetExecutableDir();

            for (int i = 0; i <= 3; ++i) {
                if (Directory.Exists(Path.Combine(dir, ".git")))
                    return true;
                dir = Path.Combine(dir, "..");
            }
            return false;
        }


        public string GetIconNameForFile(string file, string @default = null)
        {
            string iconName = @default ?? Stock.New;
            string ext = Path.GetExtension(file).ToLower();

            switch (ext) {
                case ".q": iconName = "Icon.QuasarFile.png"; break;
                case ".cpp": iconName = "Icon.CppFile.png"; break;
                case ".py": iconName = "Icon.PythonFile.png"; break;
                case ".cu": iconName = "Icon.CudaFile.png"; break;
                case ".pdf": iconName = "Icon.PDF.png"; break;
            }

            return iconName;
        }

        public void OpenPdf(string helpFileName, string label)
        {
			string pdfFile = Path.Combine(RedshiftCore.System.GetDirectory((string)RedshiftCore.Settings["PDF_DOC_PATH"], false), helpFileName);
            // The manuals are installed apart from the program: a missing one is reported.
            if (!File.Exists(pdfFile)) {
                RedshiftCore.System.ShowErrorMsg(string.Format("The {0} is not installed.", label), string.Format("File not found: {0}", pdfFile));
                return;
            }
            try {
                System.Diagnostics.Process.Start(pdfFile);
            } catch (Exception e) {
                var ie = e;
                bool success = false;
                if (RuntimeSystem.Platform == RuntimeSystem.Platforms.Unix) {
                    // try evince
                    try {
                        System.Diagnostics.Process.Start("evince", pdfFile);
                        success = true;
                    } catch (Exception e2) {
                        ie = e2;
                    }
                }


                if (!success) {
                    LogException(ie);
                    RedshiftCore.System.ShowErrorMsg(
                    string.Format("An error occurred while opening the {0}:", label),
                    string.Format("{0}. File: {1}", e.Message, pdfFile));
                }


            }
        }

        public void ExecProcess(string processName, string label)
        {
            try {
                System.Diagnostics.Process.Start(processName);
            } catch (Exception e) {
                RedshiftCore.System.ShowErrorMsg(
                    string.Format("An error occurred while starting {0}:", label),
                    string.Format("{0}. File: {1}", e.Message, processName));
            }
        }


        public void OpenFileExplorer(string folder)
        {
            try {
                switch (RuntimeSystem.Platform) {
                    case RuntimeSystem.Platforms.Windows:
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
                        break;
                    case RuntimeSystem.Platforms.Unix:
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdg-open", folder.Replace(" ", "\\ ")) { UseShellExecute = true });
                        break;
                }
                    
            } catch (Exception e) {
                ShowErrorMsg(Catalog.GetString("Open in file explorer"), e.Message, RedshiftCore.MainWindow.Window);
            }
        }

        public void OpenTerminal(string folder)
        {
            try {
                switch (RuntimeSystem.Platform) {
                    case RuntimeSystem.Platforms.Windows:
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", "/K cd \"" + folder + "\"") { UseShellExecute = true });
                        break;
                    case RuntimeSystem.Platforms.Unix:
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("x-terminal-emulator") { WorkingDirectory = folder, UseShellExecute = true });
                        break;
                }
                    
            } catch (Exception e) {
                ShowErrorMsg(Catalog.GetString("Open terminal"), e.Message, RedshiftCore.MainWindow.Window);
            }
        }

        public static bool IntegerValidationMethod(string value, out string message)
        {
            message = "Please enter an integer!";
            int d;
            return int.TryParse(value, out d);
        }

        public String ShowInputBoxDialog(string title, string label, ValidationMethod validationMethod = null, string initialValue = "", Gtk.Window parent = null)
        {
            InputBoxDialog ibd = new InputBoxDialog();
            ibd.Parent = parent ?? RedshiftCore.MainWindow;
            ibd.Title = title;
            ibd.Label = label;
            ibd.Value = initialValue;
            string text = null;

            bool run = true;
            try {            
                while (run) {
                    switch ((ResponseType)ibd.Run()) {
                        case ResponseType.Ok:
                            text = ibd.Value;
                            string message;
                            if (validationMethod != null && !validationMethod(text, out message)) {
                                ShowErrorMsg(title, message, ibd);
                                ibd.FocusValue();
                                continue;
                            }
                            run = false;
                            break;

                        case ResponseType.Cancel:
                            text = null;
                            run = false;
                            break;
                    }
                }
            } finally {
                ibd.Destroy();
            }

            return text;
        }

		#region child type
		public struct FileDialogRecentData {
			public string lastExtension;
			public string lastDirectory;
		}
		#endregion

		public delegate bool ValidationMethod(string value, out string message);
    }
}
