/*
 * Builds the Profile menu and keeps its entries in step with the editor and the debugger.
 * CreateMainMenu registers the icons, creates the actions, appends their menu items and hooks the
 * menu's Shown event. On each showing, the event relabels the two kernel-specific items from the
 * active editor's current function. RegisterHandlers subscribes to debugger state changes and
 * applies the current state at once, enabling or disabling the profiling and compare actions
 * together. CreateMainMenu must run before RegisterHandlers, since the state handler reads the
 * actions that CreateMainMenu creates.
 */
using System;

using Gdk;

using Gtk;

using Mono.Unix;

using Quasar.Redshift.Core;
using Quasar.Redshift.GUI.CodeEditors;
using Quasar.Redshift.QuasarLink;
using Quasar.Spectroscope;

using Action = Gtk.Action;

namespace Quasar.Redshift.GUI.Actions
{
    public class ProfileActions
    {
        /// <summary>
        /// Kept so Menu_Shown can replace their markup; both are assigned in CreateMainMenu, the
        /// same method that attaches Menu_Shown.
        /// </summary>
        private MenuItem startKernelLineInfoMenuItem;
        private MenuItem startKernelDetailedReportMenuItem;

        public ProfileActions()
        {
        }

        public Action Start
        {
            get;
            private set;
        }

        public Action StartKernelLineInfo
        {
            get;
            private set;
        }

        public Action StartLineInfo
        {
            get;
            private set;
        }

        public Action StartKernelDetailedReport
        {
            get;
            private set;
        }

        public Action StartSpeedOfLightAnalysis
        {
            get;
            private set;
        }

        public Action CompareAccuracy
        {
            get;
            private set;
        }

        public Action ComparePerformance
        {
            get;
            private set;
        }

        public Action CloudTuning
        {
            get;
            private set;
        }

        public void CreateMainMenu(Menu menu)
        {
            // Define icons

            IconFactory factory = new IconFactory();
            // Icons are registered under their file names, which the Action constructors below use
            // as stock ids; AddDefault makes this factory part of the default icon lookup.
            factory.Add("Icon.Profile.Start.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Profile.Start.png")));
            factory.Add("Icon.Profile.Compare.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Profile.Compare.png")));
            factory.Add("Icon.Profile.Accuracy.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Profile.Accuracy.png")));
            factory.AddDefault();

            // Create actions.

            Start = new Action("StartProfiling", Catalog.GetString("Start profiling"), null,
                "Icon.Profile.Start.png");

            // The four leading spaces indent these sub-entries under "Start profiling" in the
            // menu.
            StartKernelLineInfo = new Action("StartKernelLineInfo", Catalog.GetString("    Collect line info for kernel"),
                null, null);

            StartLineInfo = new Action("StartLineInfo", Catalog.GetString("    Collect line info for all kernels"), null, null);

            StartKernelDetailedReport = new Action("StartKernelDetailedReport", Catalog.GetString("    Generate detailed report for kernel"),
                null, null);

            StartSpeedOfLightAnalysis = new Action("StartSpeedOfLightAnalysis", Catalog.GetString("    Perform speed of light analysis of all kernels"), null, null);

            CompareAccuracy = new Action("CompareAccuracy", Catalog.GetString("Compare device accuracy..."), null, "Icon.Profile.Accuracy.png");

            ComparePerformance = new Action("ComparePerf", Catalog.GetString("Compare device performance..."), null, "Icon.Profile.Compare.png");

            // Append items to menu

            menu.Append(Start.CreateAcceleratedMenuItem(Gdk.Key.P,
                        Gdk.ModifierType.ControlMask));
            // Only the two kernel-specific items are kept in fields; the other items are appended
            // and not used again.
            menu.Append(StartLineInfo.CreateMenuItem());
            menu.Append(startKernelLineInfoMenuItem = (MenuItem) StartKernelLineInfo.CreateMenuItem());
            menu.Append(startKernelDetailedReportMenuItem = (MenuItem) StartKernelDetailedReport.CreateMenuItem());
            menu.Append(StartSpeedOfLightAnalysis.CreateMenuItem());
            
            // The separator splits the profiling entries from the device comparison entries.
            menu.AppendSeparator();

            menu.Append(ComparePerformance.CreateMenuItem());
            menu.Append(CompareAccuracy.CreateMenuItem());

            // Update menu on show

            menu.Shown += Menu_Shown;
        }

        private void Menu_Shown(object sender, EventArgs e)
        {
            SourceCodeEditor sourceCodeEditor;
            Reflection.FunctionStructure functionStructure;

            // Check if current document is a kernel

            if (RedshiftCore.Workspace.GetEditor(out sourceCodeEditor) &&
                sourceCodeEditor.GetCurrentCodeStructure(out functionStructure) &&
                functionStructure.Descriptor.functionType == TypeSystem.FunctionTypes.KernelFunction)
            {
                // This branch runs only when an editor is active, it reports a function structure,
                // and that function is a kernel; the function name is set in bold, so a kernel
                // named add shows "Collect line info for kernel <b>add</b>".
                startKernelLineInfoMenuItem.SetMarkup(string.Format(Catalog.GetString("    Collect line info for kernel <b>{0}</b>"),
                    functionStructure.Name));
                startKernelDetailedReportMenuItem.SetMarkup(string.Format(Catalog.GetString("    Generate detailed report for kernel <b>{0}</b>"),
                    functionStructure.Name));
            }
            else
            {
                // Generic labels are restored here so that a kernel name from an earlier showing
                // does not remain on the items.
                startKernelLineInfoMenuItem.SetMarkup(Catalog.GetString("    Collect line info"));
                startKernelDetailedReportMenuItem.SetMarkup(Catalog.GetString("    Generate detailed report for kernel"));
            }
        }

        public void RegisterHandlers()
        {
            RedshiftCore.Debugger.OnStateChanged += Debugger_OnStateChanged;
            // Called once with Uninitialized as the old state and the current state as the new
            // one, so sensitivity matches the debugger before the first change event.
            Debugger_OnStateChanged(null, null, DebuggerManager.States.Uninitialized,
                RedshiftCore.Debugger.State, null);
        }

        private void Debugger_OnStateChanged(IDebugger debugger, DebuggerEventArgs args, DebuggerManager.States oldState,
            DebuggerManager.States newState, Computations.IContext[] contexts)
        {
            // Menu entries only valid while not compiling or running

            Start.Sensitive = newState != DebuggerManager.States.Compiling && newState != DebuggerManager.States.Running;
            // All seven actions share Start's sensitivity: Compiling or Running disables every
            // one, and any other state enables every one.
            StartKernelLineInfo.Sensitive = Start.Sensitive;
            StartKernelDetailedReport.Sensitive = Start.Sensitive;
            StartLineInfo.Sensitive = Start.Sensitive;
            StartSpeedOfLightAnalysis.Sensitive = Start.Sensitive;
            ComparePerformance.Sensitive = Start.Sensitive;
            CompareAccuracy.Sensitive = Start.Sensitive;
        }
    }
}
