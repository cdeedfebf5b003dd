/*
 * Builds the Compile menu and connects its actions to text commands sent to the command window.
 * CompileActions creates the actions and loads the error-list filter toggles from settings,
 * writing each change back. It also enables or disables the compile actions whenever the active
 * document or the debugger state changes. The handler classes attach to these actions in
 * Initialize and detach in Uninitialize; the action properties are null until CreateMainMenu runs,
 * so it has to come before any Initialize that reads them through RedshiftCore.Actions.Compile.
 * CompileBuildAction and CompileBuildExeAction save the active document and then send compile,
 * recompile, buildplatforms and buildexe or buildqlib commands; CompileProgramSettingsAction runs
 * a settings dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gdk;
using Gtk;
using Mono.Unix;
using static Quasar.ConfigurationSystem;
using Quasar.Computations;
using Quasar.Redshift.Core;
using Quasar.Redshift.GUI.Dialogs;
using Quasar.Redshift.QuasarLink;
using Quasar.Spectroscope;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// Owns the action objects that the handler classes below subscribe to; every property stays
	/// null until CreateMainMenu assigns it.
	/// </summary>
	public class CompileActions
	{
		public CompileActions() {}
		public Gtk.Action Compile { get; private set; }
		public Gtk.Action Recompile { get; private set; }

		public Gtk.Action CompileExe { get; private set; }
		public Gtk.Action BuildTargetType { get; private set; }

		public Gtk.Action BuildTargetPlatforms { get; private set; }
		public Gtk.ToggleAction ShowErrors { get; private set; }
		public Gtk.ToggleAction ShowInformation { get; private set; }
		public Gtk.ToggleAction ShowOptimizations { get; private set; }
		public Gtk.ToggleAction ShowPerformanceHints { get; private set; }
		public Gtk.ToggleAction ShowWarnings { get; private set; }
		public Gtk.ToggleAction ShowLoopTransforms { get; private set; }
		public Gtk.Action ProgramSettings { get; private set; }
		public Gtk.RadioAction BuildTargetTypeExecutable { get; private set; }
		public Gtk.RadioAction BuildTargetTypeLibrary { get; private set; }

		public Gtk.ToggleAction BuildTargetPlatformCPU { get; private set; }
		public Gtk.ToggleAction BuildTargetPlatformNVidiaCUDA { get; private set; }
		public Gtk.ToggleAction BuildTargetPlatformNVidiaOpenCL { get; private set; }
		public Gtk.ToggleAction BuildTargetPlatformGenericOpenCL { get; private set; }

		/// <summary>
		/// Registers the icons, creates the actions, sets their starting state and appends the menu
		/// items in a fixed order. It subscribes to document activation only; debugger state
		/// changes are wired separately by RegisterHandlers.
		/// </summary>
		public void CreateMainMenu(Gtk.Menu menu)
		{
			IconFactory factory = new IconFactory();
			factory.Add("Icon.Build.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Build.png")));
			factory.Add("Icon.Compile.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Compile.png")));
			factory.Add("Icon.Compile.EXE.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Compile.EXE.png")));
			factory.Add("Icon.Preferences.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Preferences.png")));
			// AddDefault makes the resource names added above resolvable as stock ids, which is
			// how the Action constructors below find their icons.
			factory.AddDefault();

			Compile = new Gtk.Action("Compile", Catalog.GetString("Compile"), null, "Icon.Compile.png");
			Recompile = new Gtk.Action("Rebuild", Catalog.GetString("Rebuild"), Catalog.GetString("Rebuilds the module and all of its dependencies"), "Icon.Build.png");
			CompileExe = new Gtk.Action("Compile to EXE", Catalog.GetString("Build fast binary (.exe)"), null, "Icon.Compile.EXE.png");
			BuildTargetType = new Gtk.Action("Build target type", Catalog.GetString("Build target type"), null, null);
			BuildTargetPlatforms = new Gtk.Action("Build target platforms", Catalog.GetString("Build target platforms"), null, null);
			ShowErrors = new Gtk.ToggleAction("Show errors", Catalog.GetString("Show errors"), null, "Icon.Exclamation.png");
			ShowInformation = new Gtk.ToggleAction("Show information", Catalog.GetString("Show information"), null, Gtk.Stock.Info);
			ShowOptimizations = new Gtk.ToggleAction("Show optimizations", Catalog.GetString("Show optimizations"), null, "Icon.Award.Silver.png");
			ShowWarnings = new Gtk.ToggleAction("Show warnings", Catalog.GetString("Show warnings"), null, "Icon.Asterisk.Yellow.png");
			ShowPerformanceHints = new Gtk.ToggleAction("Show performance issues", Catalog.GetString("Show performance issues"), null, "Icon.PerformanceHint.png");
			ShowLoopTransforms = new Gtk.ToggleAction("Show loop transforms", Catalog.GetString("Show loop transforms"), null, "Icon.LoopTransform.png");
			ProgramSettings = new Gtk.Action("Program settings", Catalog.GetString("Program settings..."), null, "Icon.Preferences.png");
			// The values 0 and 1 identify the two radio actions; they only become mutually
			// exclusive once their groups are joined further down.
			BuildTargetTypeExecutable = new Gtk.RadioAction("Target Executable", Catalog.GetString("Executable (.exe)"), null, null, 0);
			BuildTargetTypeLibrary = new Gtk.RadioAction("Target Library", Catalog.GetString("Library (.qlib)"), null, null, 1);
			// Keeps the CompileExe label in step with the chosen target type, so the menu reads
			// ".exe" or ".qlib".
			BuildTargetTypeExecutable.Activated += (a, b) => { CompileExe.Label = Catalog.GetString("Build fast binary (.exe)"); };
			BuildTargetTypeLibrary.Activated += (a, b) => { CompileExe.Label = Catalog.GetString("Build fast library (.qlib)"); };

			// On 64-bit Windows IntPtr.Size is 8, giving "CPU (Win64)". Platforms that no case
			// matches keep the plain "CPU".
			string cpuTargetName = "CPU";
			switch (RuntimeSystem.Platform)
			{
				case RuntimeSystem.Platforms.Windows:
					cpuTargetName = string.Format("CPU (Win{0})", IntPtr.Size * 8);
					break;
				case RuntimeSystem.Platforms.LinuxArm:
				case RuntimeSystem.Platforms.Unix:
					// string.Format has no arguments here, so it simply returns the chosen
					// literal.
					cpuTargetName = string.Format(IntPtr.Size == 4 ? "CPU (x86 ELF)" : "CPU (x64 ELF)");
					break;
			}
			BuildTargetPlatformCPU = new Gtk.ToggleAction("Target CPU", cpuTargetName, null, null);
			BuildTargetPlatformNVidiaCUDA = new Gtk.ToggleAction("Target NVCUDA", "Nvidia CUDA PTX", null, null);
			BuildTargetPlatformNVidiaOpenCL = new Gtk.ToggleAction("Target NVCL", "Nvidia OpenCL PTX", null, null);
			BuildTargetPlatformGenericOpenCL = new Gtk.ToggleAction("Target Generic OpenCL", "Generic OpenCL", null, null);

			// Default options;
			ShowErrors.Active = true;
			// Each cast needs the setting to hold a boxed bool. ShowErrors is always switched on
			// at start, even though its toggle handler below writes ERRLIST_SHOWERRORS.
			ShowWarnings.Active = (bool)RedshiftCore.Settings["ERRLIST_SHOWWARNINGS"];
			ShowPerformanceHints.Active = (bool)RedshiftCore.Settings["ERRLIST_SHOWPERFORMANCEHINTS"];
			ShowOptimizations.Active = (bool)RedshiftCore.Settings["ERRLIST_SHOWOPTIMIZATIONS"];
			ShowLoopTransforms.Active = (bool)RedshiftCore.Settings["ERRLIST_SHOWLOOPOPTIMIZATIONS"];
			ShowInformation.Active = (bool)RedshiftCore.Settings["ERRLIST_SHOWINFORMATION"];

			// Sensitivity is first computed when a document is activated; until then every action
			// keeps its default sensitivity.
			RedshiftCore.Workspace.OnDocumentActivate += Workspace_OnDocumentActivate;

			MenuItem buildtypes = (MenuItem)BuildTargetType.CreateMenuItem();
			MenuItem buildtargets = (MenuItem)BuildTargetPlatforms.CreateMenuItem();

			// Only Compile gets a keyboard accelerator, F7 with no modifier.
			menu.Append(Compile.CreateAcceleratedMenuItem(Gdk.Key.F7, Gdk.ModifierType.None));
			menu.Append(Recompile.CreateMenuItem());
			menu.AppendSeparator();
			menu.Append(CompileExe.CreateMenuItem());

			menu.Append(buildtypes);
			menu.Append(buildtargets);
			menu.AppendSeparator();

			menu.Append(ShowErrors.CreateMenuItemWithIcon());
			menu.Append(ShowWarnings.CreateMenuItemWithIcon());
			menu.Append(ShowOptimizations.CreateMenuItemWithIcon());
			menu.Append(ShowPerformanceHints.CreateMenuItemWithIcon());
			menu.Append(ShowInformation.CreateMenuItemWithIcon());
			menu.Append(ShowLoopTransforms.CreateMenuItemWithIcon());
			menu.AppendSeparator();

			menu.Append(ProgramSettings.CreateMenuItem());

			buildtypes.Submenu = new Menu();
			((Menu)buildtypes.Submenu).Append(BuildTargetTypeExecutable.CreateMenuItem());
			((Menu)buildtypes.Submenu).Append(BuildTargetTypeLibrary.CreateMenuItem());
			// Joining the groups makes the two radio actions mutually exclusive. Activating
			// Executable then fires its Activated handler, which sets the ".exe" label on
			// CompileExe.
			BuildTargetTypeLibrary.Group = BuildTargetTypeExecutable.Group;
			BuildTargetTypeExecutable.Activate();

			buildtargets.Submenu = new Menu();
			((Menu)buildtargets.Submenu).Append(BuildTargetPlatformCPU.CreateMenuItem());
			((Menu)buildtargets.Submenu).Append(BuildTargetPlatformNVidiaCUDA.CreateMenuItem());
			((Menu)buildtargets.Submenu).Append(BuildTargetPlatformNVidiaOpenCL.CreateMenuItem());
			((Menu)buildtargets.Submenu).Append(BuildTargetPlatformGenericOpenCL.CreateMenuItem());
			// The CPU target always starts enabled. CUDA starts enabled only when the debugger
			// lists a computation device whose target is CUDA; both OpenCL targets start off.
			BuildTargetPlatformCPU.Activate();
			if (RedshiftCore.Debugger.ComputationDevices.Any(dev => dev.target == ModuleTargets.CUDA))
				BuildTargetPlatformNVidiaCUDA.Activate();

			// These handlers are attached only after the initial Active values are set, so loading
			// the settings above does not write them straight back.
			ShowErrors.Toggled += (a, b) => RedshiftCore.Settings["ERRLIST_SHOWERRORS"] = ShowErrors.Active;
			ShowWarnings.Toggled += (a, b) => RedshiftCore.Settings["ERRLIST_SHOWWARNINGS"] = ShowWarnings.Active;
			ShowOptimizations.Toggled += (a, b) => RedshiftCore.Settings["ERRLIST_SHOWOPTIMIZATIONS"] = ShowOptimizations.Active;
			ShowInformation.Toggled += (a, b) => RedshiftCore.Settings["ERRLIST_SHOWINFORMATION"] = ShowInformation.Active;
			ShowPerformanceHints.Toggled += (a, b) => RedshiftCore.Settings["ERRLIST_SHOWPERFORMANCEHINTS"] = ShowPerformanceHints.Active;
			ShowLoopTransforms.Toggled += (a, b) => RedshiftCore.Settings["ERRLIST_SHOWLOOPOPTIMIZATIONS"] = ShowLoopTransforms.Active;
		}

		private void Workspace_OnDocumentActivate(Document previousDoc, Document document)
		{
			UpdateSensitivity(document, RedshiftCore.Debugger.State);
		}

		/// <summary>
		/// Compile and Rebuild are enabled for a supported source file while the debugger is
		/// Uninitialized or Finished, or while it is Paused if edit-and-continue is on. CompileExe
		/// also needs Uninitialized or Finished and is never enabled while Paused. The extension
		/// check is case-sensitive, so "Main.cu" passes but "Main.CU" does not. A null document
		/// disables all three actions.
		/// </summary>
		private void UpdateSensitivity(Document document, DebuggerManager.States debuggerState)
		{
			HashSet<string> validExtensions = new HashSet<string>(new[] { ".q", ".c", ".cpp", ".cxx", ".cu" });
			bool isValidfile = document != null && validExtensions.Contains(document.Fileextension);
			Compile.Sensitive = isValidfile && (debuggerState == DebuggerManager.States.Uninitialized
				|| debuggerState == DebuggerManager.States.Finished || (debuggerState == DebuggerManager.States.Paused && DebugActions.EnableEditAndContinue));
			Recompile.Sensitive = Compile.Sensitive;

			CompileExe.Sensitive = isValidfile && (debuggerState == DebuggerManager.States.Finished || debuggerState == DebuggerManager.States.Uninitialized);
		}

		/// <summary>
		/// Has to be called separately from CreateMainMenu; until it is, debugger state changes do
		/// not update sensitivity.
		/// </summary>
		public void RegisterHandlers()
		{
			RedshiftCore.Debugger.OnStateChanged += Debugger_OnStateChanged;
		}

		private void Debugger_OnStateChanged(IDebugger debugger, DebuggerEventArgs args, DebuggerManager.States oldState, DebuggerManager.States newState, Computations.IContext[] contexts)
		{
			// Uses newState from the event, not a fresh read of the debugger state.
			UpdateSensitivity(RedshiftCore.Workspace.ActiveDocument, newState);
		}
	}

	/// <summary>
	/// Each instance serves one mode: a NormalBuild instance listens to Compile, a Rebuild instance
	/// listens to Recompile.
	/// </summary>
	class CompileBuildAction : IActionHandler
	{
		public enum BuildModes
		{
			NormalBuild,
			Rebuild
		}

		BuildModes buildMode;

		public CompileBuildAction(BuildModes buildMode)
		{
			this.buildMode = buildMode;
		}

		public void Initialize()
		{
			if (buildMode == BuildModes.NormalBuild)
				RedshiftCore.Actions.Compile.Compile.Activated += Activated;
			else
				RedshiftCore.Actions.Compile.Recompile.Activated += Activated;
		}

		public void Uninitialize()
		{
			if (buildMode == BuildModes.NormalBuild)
				RedshiftCore.Actions.Compile.Compile.Activated -= Activated;
			else
				RedshiftCore.Actions.Compile.Recompile.Activated -= Activated;
		}

		private void Activated(object sender, EventArgs e)
		{
			// Activations in any other debugger state are ignored, as are those made while a
			// background compilation is running.
			switch (RedshiftCore.Debugger.State)
			{
				case DebuggerManager.States.Finished:
				case DebuggerManager.States.Uninitialized:
				case DebuggerManager.States.Paused:
					if (RedshiftCore.BackgroundCompilationService.IsCompiling) return;

					// The compilation itself is queued onto the GTK main loop instead of running
					// inside the activation handler.
					Application.Invoke((a, b) => InvokeCompilation(InvokeCompilationCallback, buildMode));
					break;
			}
		}

		/// <summary>
		/// Steps the current session in BreakImmediately mode, but only when the command reports
		/// success through RetVal.
		/// </summary>
		public static void InvokeCompilationCallback(object sender, DebuggerEventArgs e)
		{
			if (e.RetVal)
				RedshiftCore.Debugger.GetCurrentSession().Step(Interpreter.DirectInterpreter.StepModes.BreakImmediately);
		}

		/// <summary>
		/// Does nothing when no document is active. With auto-save enabled, a dirty document is
		/// saved first; if it is still dirty afterwards, because the save did not complete, the
		/// build is abandoned.
		/// </summary>
		public static void InvokeCompilation(EventHandler<DebuggerEventArgs> callback = null, BuildModes buildMode = BuildModes.NormalBuild)
		{
			// Save modified files
			Document document = RedshiftCore.Workspace.ActiveDocument;

			if (document != null)
			{
				if (RedshiftCore.Workspace.AutoSaveBeforeCompilation)
				{
					if (document.IsDirty) RedshiftCore.Actions.File.Save.Activate();
					if (document.IsDirty) return;
				}

				try
				{
					// For a NormalBuild of "prog.q" the command is compile "prog.q"; in Rebuild
					// mode it is recompile "prog.q".
					string cmd = string.Format(buildMode == BuildModes.NormalBuild ? "compile \"{0}\"" : "recompile \"{0}\"", document.Filename);

					RedshiftCore.CommandWindow.MoveCaretToEnd();
					RedshiftCore.CommandWindow.SendCmd(cmd, printErrorsToConsole: CommandWindowPad.PrintErrorsToConsoleModes.None, callback: callback);
				}
				catch (System.ApplicationException ex)
				{
					// Only ApplicationException is caught and shown as an error box titled Build;
					// any other exception propagates to the caller.
					RedshiftCore.System.ShowErrorMsg(Catalog.GetString("Build"), ex.Message);
				}
			}
		}
	}

	/// <summary>
	/// Unlike CompileBuildAction, this runs only when the debugger is Finished or Uninitialized. It
	/// always saves a dirty document, whatever the auto-save setting, and does not check for a
	/// running background compilation.
	/// </summary>
	class CompileBuildExeAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Compile.CompileExe.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Compile.CompileExe.Activated -= Activated;
		}

		private void Activated(object sender, EventArgs e)
		{
			switch (RedshiftCore.Debugger.State)
			{
				case DebuggerManager.States.Finished:
				case DebuggerManager.States.Uninitialized:
					Application.Invoke((a, b) =>
					{
						// Save modified files
						Document document = RedshiftCore.Workspace.ActiveDocument;

						if (document != null)
						{
							if (document.IsDirty) RedshiftCore.Actions.File.Save.Activate();
							if (document.IsDirty) return;

							bool isExe = ((ToggleAction)RedshiftCore.Actions.Compile.BuildTargetTypeExecutable).Active;

							List<string> arcs = new List<string>();
							// Enum names are joined in a fixed order. With CPU and CUDA active the
							// first command is buildplatforms "CPU,NVidia_CUDA"; with nothing
							// active it is buildplatforms "".
							if (RedshiftCore.Actions.Compile.BuildTargetPlatformCPU.Active) arcs.Add(PlatformTargets.CPU.ToString());
							if (RedshiftCore.Actions.Compile.BuildTargetPlatformNVidiaCUDA.Active) arcs.Add(PlatformTargets.NVidia_CUDA.ToString());
							if (RedshiftCore.Actions.Compile.BuildTargetPlatformNVidiaOpenCL.Active) arcs.Add(PlatformTargets.NVidia_OpenCL.ToString());
							if (RedshiftCore.Actions.Compile.BuildTargetPlatformGenericOpenCL.Active) arcs.Add(PlatformTargets.Generic_OpenCL.ToString());
							string cmd1 = string.Format("buildplatforms \"{0}\"", string.Join(",", arcs.ToArray()));
							string cmd2 = string.Format(isExe ? "buildexe \"{0}\"" : "buildqlib \"{0}\"", document.Filename);

							RedshiftCore.CommandWindow.MoveCaretToEnd();
							// The platform list is sent before the build command so that the build
							// uses it. Neither command takes a callback, and the prompt is written
							// after both.
							RedshiftCore.CommandWindow.SendCmd(cmd1, printErrorsToConsole: CommandWindowPad.PrintErrorsToConsoleModes.None);
							RedshiftCore.CommandWindow.SendCmd(cmd2, printErrorsToConsole: CommandWindowPad.PrintErrorsToConsoleModes.None);
							RedshiftCore.CommandWindow.WritePrompt();
						}
					});
					break;
			}
		}
	}

	/// <summary>
	/// Shows the program settings dialog modally and destroys it when the dialog closes.
	/// </summary>
	class CompileProgramSettingsAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Compile.ProgramSettings.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Compile.ProgramSettings.Activated -= Activated;
		}

		private void Activated(object sender, EventArgs e)
		{
			GUI.Dialogs.ProgramSettings dialog =
				new GUI.Dialogs.ProgramSettings();
			try
			{
				// An Ok response whose Commit returns false runs the dialog again; any other
				// response ends the loop. The finally block destroys the dialog even if Run or
				// Commit throws.
				while (((Gtk.Dialog)dialog).Run() == (int)ResponseType.Ok)
				{
					if (dialog.Commit()) break;
				}
			}
			finally
			{
				((Gtk.Dialog)dialog).Destroy();
			}
		}
	}
}
