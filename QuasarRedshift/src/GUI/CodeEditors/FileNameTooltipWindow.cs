/*
 * Shows a tooltip for a file name referenced in the source text, with the file's name, its full
 * path and two actions. Open hands the path to the operating system and is disabled when the file
 * does not exist. Browse and replace lets the user pick another file and writes its quoted path
 * over the stored range of the text document.
 */
using System;
using System.Diagnostics;
using System.IO;
using Gtk;
using Mono.TextEditor;
using Quasar.Compiler;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.CodeEditors
{
    public class FileNameTooltipWindow : SourceTooltipWindow
    {
        Label label;
        FileInfo fileInfo;
        TextDocument textDocument;
        Quasar.Compiler.Range range;

        public FileNameTooltipWindow(FileInfo fileInfo, TextDocument textDocument, Quasar.Compiler.Range range)
        {
            this.fileInfo = fileInfo;
            this.textDocument = textDocument;
            this.range = range;

            VBox vbox = new VBox(false, 5);

            Toolbar toolbar = new Toolbar();

            label = new Label();
            label.Markup = String.Format(Mono.Unix.Catalog.GetString("Filename: <b>{0}</b>\n<i>{1}</i>"), fileInfo.Name ,fileInfo.FullName);

            ToolButton btOpen = new ToolButton(Stock.Open);
            btOpen.Label = fileInfo.Exists ? Mono.Unix.Catalog.GetString("Open") : Mono.Unix.Catalog.GetString("[File not found]");
            btOpen.Clicked += btOpen_Clicked;
            btOpen.Sensitive = fileInfo.Exists;
            toolbar.Add(btOpen);

            ToolButton btChange = new ToolButton(Stock.Directory);
            btChange.Label = Mono.Unix.Catalog.GetString("Browse and replace");
            btChange.Clicked += btChange_Clicked;
            toolbar.Add(btChange);
            
            vbox.PackStart(label, true, true, 0);
            vbox.PackEnd(toolbar, false, false, 0);

            Add(vbox);
            ShowAll();
        }

        /// <summary>
        /// The filter is built from the current extension, so a .png reference offers *.png files.
        /// The tooltip is destroyed before the dialog opens, and the document and range fields are
        /// still read after that.
        /// </summary>
        void btChange_Clicked(object sender, EventArgs e)
        {
            string file = fileInfo.FullName;
            FileFilter fileFilter = new FileFilter();
            fileFilter.Name = "*" + fileInfo.Extension;
            fileFilter.AddPattern("*" + fileInfo.Extension);

            Destroy();
            if (RedshiftCore.System.ShowOpenFileDialog(Mono.Unix.Catalog.GetString("Browse file"), new FileFilter[] { fileFilter }, fileInfo.Extension, ref file))
            {
                // Replaces the characters from range.Start up to range.End with the chosen path in
                // double quotes. Cancelling the dialog leaves the text unchanged.
                textDocument.Replace(range.Start, range.End - range.Start, String.Format("\"{0}\"", file));
            }
        }

        void btOpen_Clicked(object sender, EventArgs e)
        {
            try 
            {
                // Process.Start opens the path with its associated application. Any failure is
                // reported in an error dialog, and the tooltip closes either way.
                Process.Start(fileInfo.FullName);
            } 
            catch (Exception x) 
            {
                RedshiftCore.System.ShowErrorMsg(String.Format("An error occurred while opening '{0}'!", fileInfo.Name), x.Message);
            }
            Destroy();
        }

        public override bool IsInteractive()
        {
            return true;
        }
    }
}
