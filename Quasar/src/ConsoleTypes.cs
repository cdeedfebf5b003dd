/*
 * Names the console streams and listener kinds; a listener receives characters, strings and
 * flushes.
 */
namespace Quasar
{

    public enum ConsoleTypes
	{
		Output,
		Error
	}

    public enum ConsoleListenerTypes
    {
        IDE,
        User
    }

    public interface IConsoleListener
    {
        void Write(char value);
        void Write(string value);
        void Flush();
    }

} // namespace
