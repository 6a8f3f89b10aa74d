/*
 * Turns a raw trace event into an immutable record by reading its named payload fields and parsing
 * the context field as JSON. The consumer calls FromTraceEvent once for each event it accepts.
 */
using System.Text.Json;
using Microsoft.Diagnostics.Tracing;

namespace Oblera.Windows.DllEvents
{
    public record DllEvent(int PID, string Component, string Message, DllEventContext Context, DateTime TimeStamp)
    {
        private static DllEventContext? ParseContext(string contextString)
        {
            // Any deserialization exception, such as one from malformed JSON, is swallowed and
            // yields a null context, so the event is not dropped.
            try
            {
                return JsonSerializer.Deserialize<DllEventContext>(contextString);
            }
            catch
            {
                return null;
            }
        }

        public static DllEvent FromTraceEvent(TraceEvent traceEvent)
        {
            var component = (string)traceEvent.PayloadByName("component");
            var message = (string)traceEvent.PayloadByName("message");
            var context = ParseContext((string)traceEvent.PayloadByName("context"));
            return new DllEvent(
                traceEvent.ProcessID,
                component,
                message,
                context,
                traceEvent.TimeStamp);
        }
    }
}
