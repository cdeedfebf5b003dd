/*
 * Runs a "cloud tuning" profile of the workspace's startup program and submits the resulting
 * report and profile data. Activated shows a tuning dialog only when no debug session is active.
 * After the user confirms, it waits for background compilation to finish and queues the launch
 * onto the GTK main loop. The launch saves the document, hooks Debugger_OnEndProfile and sends a
 * run_cloudtuning command to the command window. When profiling ends, that handler serializes the
 * profiler's data and report, submits both, and then unhooks itself.
 */
using System;
using System.IO;

using Gtk;
using Mono.Unix;

using Quasar.Compiler;
using Quasar.Redshift.Core;
using Quasar.Redshift.GUI.Dialogs;
using Quasar.Redshift.QuasarLink;
using Quasar.Profiler;
using Quasar.Spectroscope;

namespace Quasar.Redshift.GUI.Actions
{
    class ProfileCloudTuningAction : IActionHandler
    {
        /// <summary>
        /// Constructs a new ProfileCloudTuningAction object.
        /// </summary>
        public ProfileCloudTuningAction()
        {
            
        }

        /// <summary>
        /// Initializes the action handler.
        /// </summary>
        public void Initialize()
        {
            // Initialize and Uninitialize must be called in pairs; calling Initialize twice
            // subscribes Activated twice, so one menu activation would start two tuning runs.
            RedshiftCore.Actions.Profile.CloudTuning.Activated += this.Activated;
        }

        /// <summary>
        /// Uninitializes the action handler.
        /// </summary>
        public void Uninitialize()
        {
            RedshiftCore.Actions.Profile.CloudTuning.Activated -= this.Activated;
        }

        /// <summary>
        /// Called when the action is activated from the Gtk environment.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">Event arguments.</param>
        void Activated(object sender, EventArgs e)
        {
            // Check if there is currently a debugger open...
            switch (RedshiftCore.Debugger.State)
            {
                // Only these two debugger states open the dialog; in any other state the default
                // case ignores the activation.
                case DebuggerManager.States.Finished:
                case DebuggerManager.States.Uninitialized:
                {
                    var dlg = new PerformanceTuningDialog();

                    if (dlg.Run() == (int)ResponseType.Ok)
                    {
                        // The dialog is destroyed here, before the wait below, so it is not left
                        // on screen while compilation finishes; the break that follows skips the
                        // second Destroy.
                        dlg.Destroy();

                        // Pumps GTK events without blocking until background compilation stops, so
                        // the UI stays responsive and the launch below never overlaps a running
                        // compile.
                        while (RedshiftCore.BackgroundCompilationService.IsCompiling)
                            Application.RunIteration(false);

                        // Queues the launch onto the GTK main loop rather than running it inline.
                        Application.Invoke((a, b) =>
                            {
                                Document doc = DebugActions.GetStartupProgram();
                                if (doc != null)
                                {
                                    // First save the document.
                                    if (doc.IsDirty && doc.Save() == false)
                                    {
                                        // If a dirty document fails to save, nothing is hooked or
                                        // sent, so no end-of-profile handler is left subscribed.
                                        return;
                                    }

                                    RedshiftCore.Debugger.OnEndProfile += Debugger_OnEndProfile;
                                    string cmd = string.Format("run_cloudtuning \"{0}\"", doc.Filename);

                                    // Display profiling message.
                                    RedshiftCore.CommandWindow.MoveCaretToEnd();
                                    RedshiftCore.CommandWindow.Output.WriteLine("% {0}: cloud tuning of program {1}...", DateTime.Now.ToString(), Path.GetFileName(doc.Filename));
                                    RedshiftCore.CommandWindow.SendCmd(cmd);
                                    RedshiftCore.CommandWindow.WritePrompt();
                                }
                            });
                        break;
                    }

                    dlg.Destroy();
                    break;
                }

                default:
                    break;
            }
        }

        /// <summary>
        /// Called when the cloud tuning profiling has ended.
        /// </summary>
        /// <param name="profiler">The profiler that we are currently using.</param>
        void Debugger_OnEndProfile(IDebugger debugger, ICompiledProgram program, ProfilerBase profiler)
        {
            // The profiler passed in is assumed to be an AutoTuner; any other type makes this cast
            // throw before the try block, so the handler stays subscribed.
            var tuner = ((AutoTuner)profiler);

            MemoryStream reportStream = new MemoryStream();
            MemoryStream profileStream = new MemoryStream();

            ((ExtendedProfiler)tuner).Save(profileStream);
            tuner.PrintReport(reportStream);

            // Both streams sit at their end after writing; rewinding is needed, or the reader
            // would return an empty report.
            profileStream.Position = 0;
            reportStream.Position = 0;

            try
            {
                using (var reader = new StreamReader(reportStream))
                {
                    // GetBuffer exposes the whole internal buffer, which can be longer than the
                    // written data, so only the first Length bytes are passed along.
                    RedshiftCore.System.SubmitProfilingReport(reader.ReadToEnd(), profileStream.GetBuffer().Subarray(0, (int)profileStream.Length));
                }

                // Success is reported through the same message routine used for errors.
                RedshiftCore.System.ShowErrorMsg("Cloud tuning", "Thank you for your cooperation! A profiling report has been sent!");
            }
            catch (Exception exc)
            {
                RedshiftCore.System.ShowErrorMsg("Error submitting profiling report...", exc.Message);
            }
            finally
            {
                // Unhooking in finally makes the handler one-shot: a later profile run will not
                // submit again, whether or not submission failed.
                RedshiftCore.Debugger.OnEndProfile -= this.Debugger_OnEndProfile;
                profileStream.Close();
                reportStream.Close();
            }
        }
    }
}
