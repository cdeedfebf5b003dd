/*
 * Handles the quit action by asking for confirmation before destroying the main window and leaving
 * the GTK main loop. Two checks run in order: unsaved documents first, then an active debugging
 * session. Declining either dialog, or closing it, returns without quitting. Initialize and
 * Uninitialize add and remove the handler on RedshiftCore.Actions.File.Quit.
 */
using Quasar.Redshift.Core;
using Quasar.Redshift.QuasarLink;
using System;
using System.IO;
using System.Linq;
using System.Text;
using Gtk;
using Mono.Unix;

namespace Quasar.Redshift.GUI.Actions
{
    internal class FileQuitAction : IActionHandler
    {
        /// <summary>
        /// Pango markup shared by both dialogs: {0} becomes a bold, larger headline and {1} the
        /// body after a blank line.
        /// </summary>
        const string markup="<span weight=\"bold\" size=\"larger\">{0}</span>\n\n{1}";

        public FileQuitAction()
        {}


        public void Initialize()
        {
            RedshiftCore.Actions.File.Quit.Activated += Activated;
        }

        public void Uninitialize()
        {
            RedshiftCore.Actions.File.Quit.Activated -= Activated;
        }


        void Activated(object sender, EventArgs e)
        {
            StringBuilder filenames=new StringBuilder();

            if(RedshiftCore.Workspace.Documents.Any(d=>d.IsDirty))
            {
                string primary=Catalog.GetString("Some of the opened documents have unsaved changes.");
                // This {0} survives the String.Format below as literal text, because it arrives as
                // an argument value; the MessageDialog constructor then fills it with the file
                // name list.
                string secondary=Catalog.GetString("{0}\nDo you really want to ignore these "
                                + "changes and close Redshift?");
                string message=String.Format(markup, primary, secondary);

                // Adds one bare file name per dirty document, each ending in a newline; with dirty
                // a.q and b.q the body reads a.q and b.q on separate lines, a blank line, then the
                // question.
                foreach(Document doc in RedshiftCore.Workspace.Documents)
                {
                    if(doc.IsDirty)
                        filenames.AppendLine(Path.GetFileName(doc.Filename));
                }

                MessageDialog dialog=new MessageDialog(RedshiftCore.MainWindow.Window, DialogFlags.Modal, MessageType.Warning, ButtonsType.None, true, message, filenames.ToString());
                dialog.AddButton(Catalog.GetString("Absolutely sure!"), ResponseType.Ok);
                dialog.AddButton(Catalog.GetString("Ok ok, I'll save them first"), ResponseType.Cancel);
                dialog.DefaultResponse=ResponseType.Cancel;

                ResponseType response=(ResponseType) dialog.Run();
                dialog.Destroy();

                // Any answer but Ok, including closing the dialog from the window frame, aborts
                // the quit before the debugger is checked.
                if(response!=ResponseType.Ok)
                    return;
            }

            // Compiling, Running and Paused count as an active session; any other state quits
            // without asking.
            if(RedshiftCore.Debugger.State==DebuggerManager.States.Paused || RedshiftCore.Debugger.State==DebuggerManager.States.Compiling
               || RedshiftCore.Debugger.State==DebuggerManager.States.Running)
            {
                string primary=Catalog.GetString("A debugging session is in progress.");
                string secondary=Catalog.GetString("Are you sure you want to terminate this session and close Redshift?");
                string message=String.Format(markup, primary, secondary);

                MessageDialog dialog=new MessageDialog(RedshiftCore.MainWindow.Window, DialogFlags.Modal, MessageType.Warning, ButtonsType.None, true, message);
                dialog.AddButton(Catalog.GetString("Quit"), ResponseType.Ok);
                dialog.AddButton(Gtk.Stock.Cancel, ResponseType.Cancel);
                dialog.DefaultResponse=ResponseType.Cancel;

                ResponseType response=(ResponseType) dialog.Run();
                dialog.Destroy();

                if(response==ResponseType.Ok)
                {
                    try
                    {
                        // Exceptions from stopping are discarded, so the window is still destroyed
                        // and the application still quits.
                        RedshiftCore.Debugger.Stop();
                    }
                    catch(Exception){}
                    
                    // Blocks the GUI thread for half a second between the stop request and tearing
                    // down the window.
                    System.Threading.Thread.Sleep(500);
                    
                    RedshiftCore.MainWindow.Window.Destroy();
                    Application.Quit();
                }
            }
            else
            {
                RedshiftCore.MainWindow.Window.Destroy();
                Application.Quit();
            }
        }
    }
}
