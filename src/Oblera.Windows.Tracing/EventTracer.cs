using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;
using System;
using System.Diagnostics;
namespace Oblera.Windows.Tracing
{
    /// <summary>
    /// Creates an Event Tracing for Windows session for collecting information about process start and end.
    /// Take note of <see cref="Trace"/>, <see cref="Process"/>, <see cref="Stop"/>, <see cref="Pause"/>, <see cref="Resume"/>
    /// and OnProcessStart, OnProcessTerminated events.
    /// </summary>
    public class EventTracer
    {
        private TraceEventSession session;
        /// <summary>
        /// Triggered when class detects process starts.
        /// </summary>
        public event Action<DateTime, Microsoft.Diagnostics.Tracing.Parsers.Kernel.ProcessTraceData> OnProcessStart;
        /// <summary>
        /// Creates an Event Tracing for Windows session and assigns process start and termination actions.
        /// </summary>
        public void Trace()
        {
            // With the Create option, an existing session of the same name is replaced by this
            // one.
            session = new
                TraceEventSession("MyKernelAndClrEventsSession",
                                    TraceEventSessionOptions.Create);

            session.EnableKernelProvider(
                KernelTraceEventParser.Keywords.Process);

            if (TraceEventSession.IsElevated() != true)
            {
                Log("To turn on ETW events you need to be Administrator, please run from an Admin process.");
            }
            else
            {
                Log("Process is elevated");
            }

            session.Source.Kernel.ProcessStart += delegate (Microsoft.Diagnostics.Tracing.Parsers.Kernel.ProcessTraceData data)
            {
                // The time is read from the local clock when the handler runs, so it marks
                // delivery of the event rather than the event's own timestamp.
                var now = DateTime.Now;
                // Subscriber exceptions are logged here instead of escaping into the source's
                // processing loop, so one failing subscriber does not end processing.
                try
                {
                    OnProcessStart?.Invoke(now, data);
                }
                catch (Exception e)
                {
                    Log($@"Process Error: {e}");
                }
            };
        }
        private void Log(string text)
        {
            // Console output is written only while a debugger is attached, but every message
            // always goes to the event log.
            if (Debugger.IsAttached)
            {
                Console.WriteLine(text);
            }
            using (var eventLog = new EventLog("Application"))
            {
                eventLog.Source = "Application";
                // Each entry is written with event ID 101 and category 1.
                eventLog.WriteEntry(text, EventLogEntryType.Information, 101, 1);
            }
        }
        /// <summary>
        /// Starts processing events, initialised when the <see cref="Trace"/> method is called.
        /// </summary>
        public void Process()
        {
            Log("Starts processing events");
            // This call blocks the calling thread while events are delivered, until StopProcessing
            // is called or the source ends.
            session.Source.Process();
        }
        /// <summary>
        /// Stops the working session.
        /// </summary>
        public void Stop()
        {
            if (session != null)
            {
                // Processing is stopped before disposing so the blocked Process call returns
                // first.
                session.Source.StopProcessing();
                session.Dispose();
                session = null;
            }
        }
        /// <summary>
        /// Stops and disposes the object but leaves the session intact.
        /// Use when changing the action on process start, then <see cref="Trace"/> and <see cref="Process"/>.
        /// </summary>
        public void Pause()
        {
            if (session != null)
            {
                session.Source.StopProcessing();
                session = null;
            }
        }
        /// <summary>
        /// Resumes processing after <see cref="Pause"/>, which dropped the session: a new one is traced.
        /// </summary>
        public void Resume()
        {
            if (session == null)
            {
                Trace();
            }
            session.Source.Process();
        }
    }
}
