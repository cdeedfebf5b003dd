/*
 * Shows an undecorated, centered splash window with a version line, the splash image and a status
 * line, kept above other windows and showing a busy cursor. Callers update StatusText during
 * startup and finish with HideDelayed; a mouse click hides it at once.
 */
using Gtk;
using Quasar.Redshift.GUI;
using Quasar.Redshift.Core;
using Mono.Unix;
using System;

namespace Quasar.Redshift.GUI.Dialogs
{
    public class Splashscreen : Window
    {
        private VBox vbox = new VBox();
        private Image splashImage = new Image(RedshiftCore.Resources.GetBitmap("Large.Splashscreen.png"));
        private Label statusLabel = new Label();
        private Label versionLabel = new Label();

        
        public Splashscreen()
            : base(WindowType.Toplevel)
        {
            // The version label's width request below matches this 536-pixel width, and
            // SetAlignment(1, 0) puts its text at the top right.
            SetSizeRequest(536, 386);
            ModifyBg(StateType.Normal, new Gdk.Color(245, 245, 245));

            Decorated = false;
            WindowPosition = WindowPosition.CenterAlways;
            TypeHint = Gdk.WindowTypeHint.Splashscreen;
            SkipTaskbarHint = true;
            
            statusLabel.SetPadding(1, 3);
            statusLabel.Markup = Catalog.GetString("Initializing...");
            statusLabel.UseMarkup = true;

            versionLabel.SetPadding(1, 3);
            versionLabel.Markup = VersionText;
            versionLabel.WidthRequest = 536;
            versionLabel.SetAlignment(1, 0);

            Events |= Gdk.EventMask.ButtonPressMask;

            Add(vbox);
            vbox.Add(versionLabel);
            vbox.Add(splashImage);
            vbox.Add(statusLabel);
        }

        private string VersionText
        {
            get
            {
                // A pointer size of 8 means a 64-bit process; the result reads, for example,
                // Version: x64 Release v followed by the version string and the build date as
                // day/month/year.
                string architecture = IntPtr.Size == 8 ? "x64" : "x86";
                architecture += " Release";
                return string.Format("<span color=\"#A0A0A0\">Version: {0} v{1} {2}</span>  ", architecture, RedshiftCore.System.GetRedshiftVersionString(),
                    RuntimeSystem.GetBuildDate().ToString("dd/MM/yyyy"));
            }
        }
      
        /// <summary>
        /// The cursor is set after base.OnRealized because GdkWindow exists only once the widget is
        /// realized.
        /// </summary>
        protected override void OnRealized()
        {
            base.OnRealized();
            GdkWindow.Cursor = new Gdk.Cursor(Gdk.CursorType.Watch);
        }

        /// <summary>
        /// Hides Window.Show so that the whole widget tree is shown and kept above other windows
        /// before RuntimeSystem.HandleMessageLoop is called with true.
        /// </summary>
        public new void Show()
        {
            base.ShowAll();
            base.KeepAbove = true;
            RuntimeSystem.HandleMessageLoop(true);
        }

        protected override bool OnButtonPressEvent(Gdk.EventButton evnt)
        {
            Hide();
            return true;
        }

        /// <summary>
        /// The time is in milliseconds; returning false makes the timeout run once, and the window
        /// is destroyed rather than hidden.
        /// </summary>
        public void HideDelayed(int time)
        {
            GLib.Timeout.Add((uint)time, () =>
            {
                Destroy();
                return false;
            });
        }
        /// <summary>
        /// The setter takes Pango markup and then calls HandleMessageLoop with false; the getter
        /// returns the label's plain text without markup.
        /// </summary>
        public string StatusText
        {
            get { return statusLabel.Text; }
            set
            {
                statusLabel.Markup = value;
  
                RuntimeSystem.HandleMessageLoop(false);
            }
        }
    }
}
