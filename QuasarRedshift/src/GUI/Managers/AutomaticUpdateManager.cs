/*
 * Checks a web service for newer builds of the application and, if the user agrees, downloads and
 * installs the newest one. When automatic updates are on, the constructor schedules one check a
 * minute after start-up if the last recorded check is missing, unreadable or at least a day old.
 * CheckUpdates asks the login service for updates matching this build's version, platform and
 * bitness, then records the check time. It offers the newest update and reuses an already
 * downloaded file when that file is recent enough. PerformInstall then runs the installer or a
 * bundled shell script and quits the application.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Quasar.Compiler;
using Quasar.Redshift.Core;
using Quasar.Redshift.WebSvc.LoginService;

namespace Quasar.Redshift.GUI.Managers {
    /*
     * Manages checking and downloading automatic updates
     */
    public class AutomaticUpdateManager {
        public AutomaticUpdateManager() {
            var updates = (bool)RedshiftCore.Settings["ENVIRONMENT_AUTOUPDATES"];
            var lastCheckString = (string)RedshiftCore.Settings["ENVIRONMENT_AUTOUPDATE_LASTCHECK"];

            if (updates) {
                DateTime lastCheck;
                // A missing or unparsable timestamp counts as due, so the first run always
                // schedules a check.
                if (!DateTime.TryParse(lastCheckString, out lastCheck) || DateTime.UtcNow >= lastCheck.AddDays(1)) {
                    // Returning false from the callback stops GLib from repeating the timeout, so
                    // the check runs once, one minute later.
                    GLib.Timeout.Add(60000, delegate {
                        lastCheck = DateTime.UtcNow;

                        this.CheckUpdates(false);
                        return false;
                    });
                }
            }
        }

        public void CheckUpdates(bool showMessages = false) {
            // When IsGitVersion is true the service is never called, and a message appears only
            // for a manual check.
            if (RedshiftCore.System.IsGitVersion()) {
                if (showMessages) {
                    RedshiftCore.System.ShowInfoMsg(Mono.Unix.Catalog.GetString("Automatic updates"),
                        Mono.Unix.Catalog
                            .GetString("You are currently using an internal GIT version of Quasar. Use 'git pull' to check for updates."),
                        RedshiftCore.MainWindow);
                }
                return;
            }

            try {
                // get current Quasar version as string
                var loginService = new LoginService {CookieContainer = RedshiftCore.System.CookingContainer};
                var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

                // Each returned string must later parse as a Version, or the parse exception ends
                // the check in the catch below.
                var updates = (from update in loginService.GetAvailableUpdates(version, PlatformName, ArchName)
                               select update).ToArray();

                // The check time is saved before anything is offered, so a refused or failed
                // install still postpones the next automatic check by a day.
                RedshiftCore.Settings["ENVIRONMENT_AUTOUPDATE_LASTCHECK"] = DateTime.UtcNow.ToString();
                RedshiftCore.Settings.Save();

                if (!updates.Any()) {
                    if (showMessages) {
                        RedshiftCore.System.ShowInfoMsg(Mono.Unix.Catalog.GetString("Automatic updates"),
                            Mono.Unix.Catalog
                                .GetString("No updates available, your version of Redshift is up-to-date!"),
                            RedshiftCore.MainWindow);
                    }
                    return;
                }

                // Each update's build date comes from GetBuildDateFromVersion, and the latest of
                // those dates is shown to the user.
                var maxUpdate = (from update in updates select Version.Parse(update) into updateVer select GetBuildDateFromVersion(updateVer)).Max();   

                var doUpdate = RedshiftCore.System
                    .ConfirmWithDialog(string.Format(Mono.Unix.Catalog
                        .GetString("An update is available, from {0}. Would you like to download and install the new version?"),
                        maxUpdate.ToString()),
                        Mono.Unix.Catalog.GetString("Automatic updates"), RedshiftCore.MainWindow);

                if (doUpdate) {
                    // Find newest update
                    string maxupd = (updates).First(upd => Version.Parse(upd) == (from update in updates select Version.Parse(update)).Max());

                    // Get URL
                    string updateUrl = loginService.GetUpdateDownloadPath(maxupd, PlatformName, ArchName);

                    // Check if we have it downloaded already
                    string downloadedFile = Path.Combine(Path.GetTempPath(), updateUrl.Substring(updateUrl.LastIndexOf('/') + 1));

                    // The file is named after the last segment of the download URL inside the temp
                    // directory. It is reused only if it was written at or after the update's
                    // build date; otherwise it is downloaded again.
                    bool alreadyDownloaded = File.Exists(downloadedFile) && (File.GetLastWriteTimeUtc(downloadedFile) >= GetBuildDateFromVersion(Version.Parse(maxupd)));

                    // Create download dialog
                    AppUpdateDialog dlg = new AppUpdateDialog(updateUrl, downloadedFile);

                    dlg.Show();
                    RuntimeSystem.HandleMessageLoop(true);

                    // PerformDownload is called only when no usable file exists, and a false
                    // result skips installing. The finally block destroys the dialog even if
                    // PerformInstall throws.
                    if (alreadyDownloaded || dlg.PerformDownload()) {
                        // Install
                        try {
                            this.PerformInstall(downloadedFile, dlg);
                        } finally {
                            dlg.Destroy();
                        }
                    }
                }
            } catch (Exception ex) {
                // Automatic checks fail silently; only a manual check shows the error.
                if (showMessages) {
                    RedshiftCore.System.ShowErrorMsg(Mono.Unix.Catalog.GetString("Error checking for updates"),
                        ex.Message, RedshiftCore.MainWindow);
                } else {
                    // Ignore
                }
            }
        }

        /// <summary>
        /// Errors are caught and shown here, so CheckUpdates never sees an install failure.
        /// Operating systems other than the listed ones fall through the switch and nothing
        /// happens.
        /// </summary>
        private void PerformInstall(string destFile, AppUpdateDialog dlg) {
            try {
                switch (SystemManager.GetOperatingSystem()) {
                    case OS.Windows: {
                        // On Windows the downloaded file is launched directly, and then the
                        // application quits.
                        System.Diagnostics.Process.Start(destFile);
                        RedshiftCore.Actions.File.Quit.Activate();
                        break;
                    }
                    case OS.Mac:
                    case OS.X11: {
                        // Unpack file to temp directory
                        var updDir = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(destFile));

                        // Get Quasar runtime directory for cleanup
                        var quasarDir = Path.Combine(Path.GetDirectoryName(this.GetType().Assembly.Location), "..");

                        // Create shell script in temp directory
                        var updScript = Path.Combine(Path.GetTempPath(), "quasar_update.sh");

                        // The updater script is an embedded resource. It is copied to the temp
                        // directory and marked executable, and it is later given the unpack
                        // directory, the folder one level above the assembly, and the downloaded
                        // file.
                        using (var scriptStream = GetType().Assembly.GetManifestResourceStream("Quasar.Redshift.src.GUI.Managers.QuasarUpdate.sh")) {
                            using (var reader = new StreamReader(scriptStream)) {
                                File.WriteAllText(updScript, reader.ReadToEnd());
                            }
                        }

                        Utils_II.UnixMakeExecutable(updScript);

                        dlg.Destroy();
                        
                        RedshiftCore.System.ShowInfoMsg(Mono.Unix.Catalog.GetString("Automatic update complete!"),
                            Mono.Unix.Catalog.GetString("Quasar Redshift will now restart to install the new version. Click OK to continue."));

                        // Launch it
                        var p = new System.Diagnostics.Process();
                        // Each argument is quoted with embedded double quotes backslash-escaped,
                        // and the unpack directory gets a trailing slash. For example, a
                        // downloaded update.tar.gz in /tmp gives the first argument
                        // /tmp/update.tar/.
                        p.StartInfo = new System.Diagnostics.ProcessStartInfo(updScript, string.Format("\"{0}/\" \"{1}\" \"{2}\"", updDir.Replace("\"", "\\\""), quasarDir.Replace("\"", "\\\""), destFile.Replace("\"", "\\\"")));
                        p.StartInfo.CreateNoWindow = true;
                        p.StartInfo.WorkingDirectory = System.IO.Path.GetTempPath();
                        p.Start();

                        // Quit Quasar so the updater script can overwrite files
                        RedshiftCore.Actions.File.Quit.Activate();

                        break;
                    }
                }
            }
            catch (Exception ex) {
                RedshiftCore.System.ShowErrorMsg(Mono.Unix.Catalog.GetString("Install"), ex.Message, RedshiftCore.MainWindow.Window);
            }
        }

        private string PlatformName {
            get { return Quasar.RuntimeSystem.Platform.ToString(); }
        }

        private string ArchName {
            // This is the bitness of the running process, not of the OS: 4-byte pointers mean a
            // 32-bit process.
            get { return  IntPtr.Size == 4 ? "x86" : "x64"; }
        }

        private DateTime GetBuildDateFromVersion(Version version) {
            // Build counts days and Revision counts two-second steps from the fixed base date, the
            // scheme of automatically generated assembly versions. For example, Build 100 and
            // Revision 1800 give the base date plus 100 days and one hour.
            var ret = new DateTime(2000, 1, 1).AddDays(version.Build).AddSeconds(version.Revision * 2);
            return ret;
        }
    }
}
