/*
 * Common base for UI events, deriving unchanged from the runtime event class.
 */
namespace Quasar.UI.Events
{
    public class Event : Quasar.Computations.Runtime.Event
    {
        public Event()
        {
        }
    }
}
