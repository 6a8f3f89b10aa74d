using System.Diagnostics;
using System.Threading.Tasks;

namespace Oblera.Logging;

public class EventLogLogger : Logger
{
    protected override async Task LogAsync(LogLevel level, string message, dynamic data = null)
    {
        using (EventLog eventLog = new EventLog("Application"))
        {
            eventLog.Source = "Application";
            eventLog.WriteEntry($"({level}) {message}", EventLogEntryType.Information);
        }
    }
}
