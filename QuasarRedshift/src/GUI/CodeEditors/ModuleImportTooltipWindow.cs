/*
 * Shows a tooltip for a module import with the imported file's name and path. Its Open button is
 * enabled only when the file exists and one of the application's open-file filters accepts it.
 * Clicking it opens the file in the workspace and closes the tooltip.
 */
using System;
using System.Linq;
using Gtk;
using Quasar.Redshift.Core;
using System.IO;
using Quasar.Redshift.Reflection;

namespace Quasar.Redshift.GUI.CodeEditors
{
    public class ModuleImportTooltipWindow : SourceTooltipWindow
    {
        Label label;
        FileInfo fileInfo;

        public ModuleImportTooltipWindow(FileInfo fileInfo)
        {
            this.fileInfo = fileInfo;

            VBox vbox = new VBox(false, 5);
            Toolbar toolbar = new Toolbar();

            label = new Label();
            label.Markup = String.Format("Module import: <b>{0}</b>\n<i>{1}</i>", fileInfo.Name, fileInfo.FullName);

            ToolButton btOpen = new ToolButton(Stock.Open);
            // The button label also tells the user when the file is missing.
            btOpen.Label = fileInfo.Exists ? Mono.Unix.Catalog.GetString("Open") : Mono.Unix.Catalog.GetString("[File not found]");
            btOpen.Clicked += button_Clicked;
            btOpen.Sensitive = fileInfo.Exists && IsExtensionSupported(fileInfo);
            toolbar.Add(btOpen);

            vbox.PackStart(label, true, true, 0);
            vbox.PackEnd(toolbar, false, false, 0);
            Add(vbox);
            ShowAll();
        }

        /// <summary>
        /// Builds a GTK filter query from the file's full path and display name and returns true
        /// when any filter matches. An empty filter list gives false.
        /// </summary>
        bool IsExtensionSupported(FileInfo fileInfo)
        {
            var filters = RedshiftCore.System.GetFileOpenFilters();
            FileFilterInfo ffi = new FileFilterInfo() {
                Filename = fileInfo.FullName,
                DisplayName = fileInfo.Name,
                Contains = FileFilterFlags.Filename | FileFilterFlags.DisplayName
            };
            return filters.Any(filter => filter.Filter(ffi));
        }

        void button_Clicked(object sender, System.EventArgs e)
        {
            RedshiftCore.Workspace.OpenDocument(fileInfo.FullName);
            Destroy();
        }

        public override bool IsInteractive()
        {
            return true;
        }
    }
}
