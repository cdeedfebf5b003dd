namespace Quasar.Redshift.GUI
{
	/// <summary>
	/// A command handler that ActionManager.RegisterHandlers creates and initializes once every
	/// action group exists. Initialize attaches the handler to its action; Uninitialize detaches it.
	/// </summary>
	public interface IActionHandler
	{
		void Initialize();

		void Uninitialize();
	}
}
