/*
 * Starts profiling of the startup program when the Profile Start action fires. Run acts as a
 * shared gate and goes on only when the debugger is Finished or Uninitialized, or is Compiling
 * with background compilation active. It then spins the GTK main loop until background compilation
 * ends. After that, on the main loop it fetches the startup document, saves it if required, brings
 * the profiler pad forward and passes the document to the given callback. Activated's callback
 * logs a line in the command window and sends a run_prof command for the file.
 */
using System;
using System.IO;

using Gtk;

using Mono.Unix;

using Quasar.Redshift.Core;
using Quasar.Redshift.QuasarLink;
using Quasar.Spectroscope;

namespace Quasar.Redshift.GUI.Actions
{
    internal class ProfileStartAction : IActionHandler
    {
        /// <summary>
        /// Static, so a second call to Run from any instance, for example an activation handled
        /// during RunIteration, returns at once instead of nesting another spin loop.
        /// </summary>
        private static bool isInSpinloop;

        public ProfileStartAction()
        {
        }

        #region IActionDelegate Members

        public void Initialize()
        {
            RedshiftCore.Actions.Profile.Start.Activated += Activated;
        }

        public void Uninitialize()
        {
            RedshiftCore.Actions.Profile.Start.Activated -= Activated;
        }

        #endregion IActionDelegate Members

        private void Activated(object sender, EventArgs e)
        {
            Run(doc =>
            {
                RedshiftCore.CommandWindow.MoveCaretToEnd();
                RedshiftCore.CommandWindow.Output.WriteLine("% {0}: profiling program {1}...", DateTime.Now.ToString(), Path.GetFileName(doc.Filename));

                // The path is wrapped in double quotes so that a file name with spaces reaches
                // run_prof as one argument.
                string cmd = string.Format("run_prof \"{0}\"", doc.Filename);

                RedshiftCore.CommandWindow.SendCmd(cmd, CommandWindowPad.PrintErrorsToConsoleModes.AllErrors, null);
                RedshiftCore.CommandWindow.WritePrompt();
            });
        }

        public static void Run(Action<Document> profilingAction)
        {
            // Check if still compiling?

            switch (RedshiftCore.Debugger.State)
            {
                case DebuggerManager.States.Compiling:
                    {
                        // In Compiling state, profiling goes ahead only while background
                        // compilation is active; otherwise it returns.
                        if (!RedshiftCore.BackgroundCompilationService.IsCompiling)
                        {
                            return;
                        }

                        break;
                    }

                case DebuggerManager.States.Finished:
                case DebuggerManager.States.Uninitialized:
                    break;

                // Any other state, such as Running, returns without profiling.
                default:
                    return;
            }

            if (isInSpinloop)
            {
                return;
            }

            try
            {
                isInSpinloop = true;

                while (RedshiftCore.BackgroundCompilationService.IsCompiling)
                {
                    // RunIteration(false) handles pending events without blocking, so the UI stays
                    // responsive while this loop polls IsCompiling.
                    Application.RunIteration(false);
                }
            }
            finally
            {
                isInSpinloop = false;
            }

            // Invoke queues the rest of the work to run later on the GTK main loop thread.
            Application.Invoke((a, b) =>
            {
                // Check if workspace is saved before running operation

                Document doc = DebugActions.GetStartupProgram();

                if (doc != null)
                {
                    if (RedshiftCore.Workspace.AutoSaveBeforeCompilation &&
                        (doc.IsDirty || doc.IsUntitled))
                    {
                        // If the save fails or is declined, the method returns and the callback is
                        // not called.
                        if (!doc.Save())
                        {
                            return; // Not saved ==> abort profiling
                        }
                    }

                    RedshiftCore.Profiler.Pad.Present(false);

                    // The callback is called only with a non-null document, after any required
                    // save.
                    profilingAction(doc);
                }
            });
        }
    }
}
