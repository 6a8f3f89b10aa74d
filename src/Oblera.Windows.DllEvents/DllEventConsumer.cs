/*
 * Listens on a real-time trace session for one provider's events, filters them by provider and
 * event name, converts each to a record and raises it to subscribers. Only one shared instance
 * exists. Run blocks the calling thread while events are processed, and handlers run on that
 * thread, so Stop must be called from elsewhere to end it.
 */
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Session;

namespace Oblera.Windows.DllEvents
{
    public class DllEventConsumer
    {
        private TraceEventSession? _session;

        private const string ACCEPTED_PROVIDER_NAME = "ObleraEventProvider";
        private const string ACCEPTED_EVENT_NAME = "Oblera_Event";

        private DllEventConsumer()
        {
        }

        public static DllEventConsumer Instance => instance;
        private static readonly Guid providerGuid = new Guid("5AC1D7C8-4B17-44FF-9410-778718ACED54");
        private static readonly DllEventConsumer instance = new DllEventConsumer();
        public event EventHandler<DllEventArgs>? OnDllEvent;
        public void Run(string manifestDirectory)
        {
            using (var session = new TraceEventSession("ObleraETWSession", TraceEventSessionOptions.Create))
            {
                // Kept so that Stop can end the session Run is blocked on.
                _session = session;
                session.EnableProvider(providerGuid);

                // Read the manifest to get the event names
                session.Source.Dynamic.ReadAllManifests(manifestDirectory);

                // Set up the callback for our provider events
                session.Source.Dynamic.AddCallbackForProviderEvents(
                    FilterEvents,
                    (traceEvent) =>
                    {
                        var obleraEvent = DllEvent.FromTraceEvent(traceEvent);

                        OnDllEvent?.Invoke(this, new DllEventArgs(obleraEvent));
                    });

                // Blocks until the session is stopped, passing each accepted event to the callback
                // above.
                session.Source.Process();
            }
        }

        /// <summary>
        /// For example, the pairs (ObleraEventProvider, null) and (ObleraEventProvider,
        /// Oblera_Event) are accepted. ObleraEventProvider with any other event name is rejected
        /// alone, and any other provider is rejected as a whole.
        /// </summary>
        private static EventFilterResponse FilterEvents(string providerName, string eventName)
        {
            // The filter is first asked about the provider with no event name.
            if (providerName == ACCEPTED_PROVIDER_NAME && (eventName == null || eventName == ACCEPTED_EVENT_NAME))
            {
                return EventFilterResponse.AcceptEvent;
            }
            else
            {
                // Another provider is rejected whole; another event of this provider alone.
                return providerName == ACCEPTED_PROVIDER_NAME ? EventFilterResponse.RejectEvent : EventFilterResponse.RejectProvider;
            }
        }

        public void Stop()
        {
            _session?.Stop();
        }
    }
}
