using System;
using Quasar.Compiler;

namespace Quasar.Redshift.GUI
{
	/// <summary>
	/// Runs the startup program in one way (in the IDE with or without the debugger, as an
	/// external process, ...). The debug actions pick the manager that handles the program's
	/// module type and the chosen start mode.
	/// </summary>
	public interface IDebugSessionManager
	{
		/// <summary>Raised when the state of the run changes (the debug buttons follow it).</summary>
		event EventHandler OnDebuggerStateChanged;

		bool HandlesModuleType(ModuleTypes moduleType);
		bool HandlesStartMode(StartModes startMode);
		/// <summary>Starts the program, or continues it when paused.</summary>
		void StartContinue();
		void Pause();
		void Stop();
		/// <summary>Ends the run and its session.</summary>
		void Terminate();
		bool IsButtonSensitive(StateButtons stateButton);
		bool SupportsBreakpoints();
	}
}
