/*
 * Moves the debugged program's next statement to the caret line of the focused source editor when
 * the Set Next Statement action fires. With edit-and-continue enabled, it first runs a normal
 * build. Only if the build callback reports success does it move the statement and then step with
 * BreakImmediately.
 */
using System;
using Quasar.Interpreter;
using Quasar.Redshift.Core;
using Quasar.Redshift.QuasarLink;
using Quasar.Redshift.GUI.CodeEditors;
using Quasar.Spectroscope;

namespace Quasar.Redshift.GUI.Actions
{
    /// <summary>
    /// Action for resetting the program counter
    /// </summary>
    class DebugSetNextStatementAction : IActionHandler
    {
        public void Initialize()
        {
            RedshiftCore.Actions.Debug.SetNextStatement.Activated += Activated;
        }

        public void Uninitialize()
        {
            RedshiftCore.Actions.Debug.SetNextStatement.Activated -= Activated;
        }

        void Activated(object sender, EventArgs e)
        {
            // Nothing happens when no source editor is resolved from the focused widget, for
            // example when focus is not on a text editor.
            var editor = SourceCodeEditor.Get(RedshiftCore.MainWindow.Window.Focus as Mono.TextEditor.TextEditor); if (editor != null)
            {
                try
                {
                    if (DebugActions.EnableEditAndContinue)
                    {
                        // The callback runs after compilation and sets the statement only when
                        // args.RetVal is true, so a failed build leaves the next statement
                        // unchanged.
                        CompileBuildAction.InvokeCompilation(delegate (object s, DebuggerEventArgs args) {
                            if (args.RetVal)
                            {
                                editor.SetNextStatement(editor.CurrentLineNumber);
                                RedshiftCore.Debugger.GetCurrentSession().Step(DirectInterpreter.StepModes.BreakImmediately);
                            }
                        }, CompileBuildAction.BuildModes.NormalBuild);
                    }
                    else
                    {
                        editor.SetNextStatement(editor.CurrentLineNumber);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions thrown here are shown to the user in an error dialog.
                    RedshiftCore.System.ShowErrorMsg(Mono.Unix.Catalog.GetString("Set next statement"), ex.Message);
                }
            }
        }
    }
}
