/*
 * Turns a component, message and context string into an EventSource event with id 1, sent through
 * one shared event source that callers reach only via the static sender method.
 */
using System.Diagnostics.Tracing;
using System;

namespace ObleraSucessAPIEventSenderDotNet
{
    [EventSource(Name = "ObleraEventProvider", Guid = "5AC1D7C8-4B17-44FF-9410-778718ACED54")]
    class ObleraEventSource : EventSource
    {
        [Event(eventId: 1)]
        public void Oblera_Event(string component, string message, string context)
        {
            // The id here must match the Event attribute, and the arguments must keep the
            // parameter order, or the payload won't match the event's schema.
            WriteEvent(eventId: 1, component, message, context);
        }
    }
    public class ObleraSuccessAPISender
    {

        public static string SUCCESS_API_STATUS = "status";
        public static string INJECTION_CONFIG = "config";

        public static string SUCCESS_API_INJECTION_IDENTIFIER = "injection_identifier";
        public static string STARTED_STATUS = "started";
        public static string IN_PROGRESS_STATUS = "in_progress";
        public static string SUCCESS_STATUS = "success";
        public static string FAILURE_STATUS = "failure";


        /// <summary>
        /// One instance for the process: a second live EventSource with the same Guid sends nothing.
        /// </summary>
        private static readonly ObleraEventSource eventSource = new ObleraEventSource();

        public static void SendObleraEvent(string component, string message, string context)
        {
            // Nothing is recorded unless a listener or trace session has enabled this provider.
            eventSource.Oblera_Event(component, message, context);
        }
    }
}
