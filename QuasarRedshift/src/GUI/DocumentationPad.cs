/*
 * Hosts a documentation browser in a dockable pad and exposes it to the rest of the IDE for
 * lookups and navigation. Initialize must run first: it creates the browser and dock item that
 * every other member uses, wires a menu toggle to the pad's visibility, and then registers the pad
 * with RedshiftCore. UpdateDocumentation rebuilds the index by running a Scout scan. While it
 * runs, a borderless progress window built by ShowProgressDialog reports each file and offers a
 * cancel button. The link-name helpers build keys that IsDefined, Lookup and BrowseTo pass on to
 * the browser.
 */
using System;
using System.IO;

using Gtk;
using Mono.Unix;
using MonoDevelop.Components.Docking;

using Quasar.Redshift.Core;
using Quasar.Redshift.DocSystem;

namespace Quasar.Redshift.GUI
{
    public class DocumentationPad : IDockPad
    {
        /// <summary>
        /// Created in Initialize; every query and navigation method forwards to it, so calling them
        /// before Initialize throws a NullReferenceException.
        /// </summary>
        DocumentationBrowserWidget	browser;
        DockItem					doc_item;

        public DocumentationPad()
        {
        }

        public void Initialize(DockFrame workspace, Gtk.Menu padMenu, string location)
        {
            browser = new DocumentationBrowserWidget();
            doc_item = workspace.AddItem("Documentation");
            doc_item.Label = Catalog.GetString("Documentation browser");
            doc_item.DefaultLocation = location;

            doc_item.Content = browser;

            doc_item.Visible = true;
            doc_item.Icon = RedshiftCore.Resources.GetIcon("Icon.Help.png");
            browser.Show();


            // The shortcut is F1 with the Mod1 modifier. This toggle and the VisibleChanged
            // handler below keep the menu check state and the pad's visibility in step in both
            // directions.
            ToggleAction show_doc = padMenu.AppendToggleAction("Documentation", Catalog.GetString("Documentation browser"), null, "Icon.Help.png", Gdk.Key.F1, Gdk.ModifierType.Mod1Mask);
                                   
            show_doc.Activated += (a, b) => 
            { 
                doc_item.Visible = show_doc.Active; 
                // Showing the pad from the menu also brings it to the front; hiding it does
                // nothing more.
                if (doc_item.Visible) 
                    doc_item.Present(true);
            };

            doc_item.VisibleChanged += (a, b) => show_doc.Active = doc_item.Visible; 

            RedshiftCore.InitializeDocumentationPad(this);
        }

        public void Present(bool focus)
        {
            // Visibility is set even when focus is not requested, so a hidden pad reappears;
            // focusing and presenting happen only when asked.
            doc_item.Visible = true;
            if (focus)
            {
                doc_item.SetFocus();
                doc_item.Present(true);
            }
        }

        /// <summary>
        /// Returns null when the scan throws, including when the user cancels, because the catch
        /// only logs the exception; callers must handle a null index. firstUse changes only the
        /// dialog text.
        /// </summary>
        public DocIndex UpdateDocumentation(bool firstUse = false)
        {
            Gtk.Window wnd = null;
            DocIndex index = null;

            try
            {                
                Scout.ProgressDelegate progress = ShowProgressDialog(out wnd, firstUse ? 
                    "Initializing documentation for first time use." : 
                    "Updating documentation. Please wait.");

                Scout s = new Scout();
                                
                index = s.ScanAll(progress);
            }
            catch(Exception ex)
            {
                RedshiftCore.System.LogException(ex);
            }
            finally
            {
                // The progress window is destroyed on success, failure and cancel alike; wnd stays
                // null only if building the dialog itself threw.
                if (wnd != null)
                    wnd.Destroy();                              
            }  

            return index;
        }
        
        public bool IsDefined(string indexword)
        {
            return browser.IsDefined(indexword);
        }

        public bool IsFunctionDefined(string functionName, out string linkName)
        {
            // The function name is used unchanged as the link name.
            linkName = functionName;
            return IsDefined(linkName);
        }

        public bool IsMemberFunctionDefined(string className, string functionName, out string linkName)
        {                        
            return IsMemberDefined(className, functionName, out linkName);
        }

        public bool IsMemberDefined(string className, string memberName, out string linkName)
        {
            // Member links take the form class/member, so class "Vector" and member "Length" give
            // "Vector/Length".
            linkName = string.Format("{0}/{1}", className, memberName);
            return IsDefined(linkName);
        }

        public System.Collections.Generic.List<DocNode> Lookup(string linkName)
        {
            return browser.Lookup(linkName);
        }

        public bool BrowseTo(string linkName)
        {
           // The pad is shown and focused only when the browser found the link; on a miss it stays
           // as it was.
           bool ret = browser.BrowseTo(linkName, true);
           if (ret)
                Present(true);
           return ret;
        }

        public bool BrowseTo(Hyperlink hyperlink)
        {
            bool ret = browser.BrowseTo(hyperlink);
            if (ret)
                Present(true);
            return ret;
        }

        /// <summary>
        /// The returned callback is called by the scan for each file. It pulses the bar, shows the
        /// file name without its directory, and handles pending messages so the window can update.
        /// If Cancel was clicked, it then throws ApplicationException, which aborts ScanAll.
        /// </summary>
        static Scout.ProgressDelegate ShowProgressDialog(out Gtk.Window wnd, string title)
        {            
            // Build progress dialog.
            wnd = new Gtk.Window(Gtk.WindowType.Toplevel);
            wnd.Resizable = false;
            wnd.Title = string.Empty;
            wnd.BorderWidth = 0;
            wnd.Decorated = false;
            wnd.TypeHint = Gdk.WindowTypeHint.PopupMenu;
            wnd.WindowPosition = Gtk.WindowPosition.CenterAlways;
            wnd.SkipTaskbarHint = true;

            VBox vbox = new VBox(false, 5);
            vbox.BorderWidth = 10;
            wnd.Add(vbox);

            Label label = new Label();
            label.Text = title;
            vbox.Add(label);

            Alignment alignment = new Alignment(0.5f, 1.0f, 0.0f, 0.0f);
            vbox.PackStart(alignment, false, false, 5);

            ProgressBar pbar = new ProgressBar();
            pbar.Text = string.Empty;
            pbar.WidthRequest = 260;
            alignment.Add(pbar);

            Gtk.Label dataSizeLabel = new Label();
            dataSizeLabel.Text = string.Empty;
            dataSizeLabel.SetAlignment(0.5f, 0.5f);
            dataSizeLabel.WidthRequest = 320;
            // Long file names are cut at the end so the label keeps its 320-pixel width.
            dataSizeLabel.Ellipsize = Pango.EllipsizeMode.End;
            vbox.Add(dataSizeLabel);

            // Captured by both the button handler and the returned callback, so the flag outlives
            // this method.
            bool cancel = false;
            Gtk.Button btn = new Button();
            btn.Label = "_Cancel";
            btn.UseUnderline = true;
            btn.Show();
            btn.Clicked += (a, e) => cancel = true;
            vbox.Add(btn);

            wnd.ShowAll();
            RuntimeSystem.HandleMessageLoop(false);

            return (fileName) =>
            {
                pbar.Pulse();

                dataSizeLabel.Text = string.Format("{0}...", Path.GetFileName(fileName));
                RuntimeSystem.HandleMessageLoop(false);
              
                if (cancel)
                {
                    throw new ApplicationException("Operation was canceled by the user.");
                }
            };
        }        
    }
}
