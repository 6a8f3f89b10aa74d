/*
 * Carries one parsed event to handlers of the consumer's event.
 */
namespace Oblera.Windows.DllEvents
{
    public class DllEventArgs : EventArgs
    {
        public DllEvent Event { get; }

        public DllEventArgs(DllEvent ObleraEvent)
        {
            Event = ObleraEvent;
        }
    }
}
