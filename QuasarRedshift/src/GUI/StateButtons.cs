namespace Quasar.Redshift.GUI
{
	/// <summary>
	/// The debug commands whose sensitivity a debug session manager decides.
	/// </summary>
	public enum StateButtons
	{
		Start,
		Pause,
		Stop,
		Restart,
		StepInto,
		StepOver,
		StepOut,
		Reset,
		CloseDisplayWindows,
		SetNextStatement,
		ShowNextStatement
	}
}
