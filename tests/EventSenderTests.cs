using System.Diagnostics.Tracing;
using ObleraSucessAPIEventSenderDotNet;

namespace Oblera.Tests;

public class EventSenderTests
{
    public class ObleraListener : EventListener
    {
        public List<EventWrittenEventArgs> Events { get; } = new();

        protected override void OnEventSourceCreated(EventSource source)
        {
            // Only the provider named here is enabled. Events from other sources never reach the
            // list.
            if (source.Name == "ObleraEventProvider")
            {
                EnableEvents(source, EventLevel.Verbose);
            }
        }

        protected override void OnEventWritten(EventWrittenEventArgs e)
        {
            // Events can be written on other threads, so the list is locked.
            lock (Events)
            {
                Events.Add(e);
            }
        }
    }

    [Fact]
    public void SentEventReachesListener()
    {
        using var listener = new ObleraListener();
        ObleraSuccessAPISender.SendObleraEvent("component", "message", "{\"status\":\"started\"}");
        // The listener exists before the send, and exactly one event is expected.
        var e = Assert.Single(listener.Events);
        Assert.Equal(1, e.EventId);
        Assert.Equal(new object[] { "component", "message", "{\"status\":\"started\"}" }, e.Payload!.ToArray());
    }
}
