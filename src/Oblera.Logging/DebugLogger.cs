using Newtonsoft.Json;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Oblera.Logging;

public class DebugLogger : Logger
{
    static object _lock = new object();

    protected override async Task LogAsync(LogLevel level, string message, dynamic data = null)
    {
        if (Debugger.IsAttached)
        {
            ConsoleLog(level, message, data);
        }
        else
        {
            // Data is appended on a new line as indented JSON; a null value adds nothing.
            Trace.WriteLine(string.Format("[Process Utility] ({0}): {1}{2}", level, message, data != null ? "\n" + JsonConvert.SerializeObject(data, Formatting.Indented) : ""));
        }
    }

    private void ConsoleLog(LogLevel level, string message, dynamic data = null)
    {
        // Holding the lock keeps the header line and its JSON together when several threads log at
        // once.
        lock (_lock)
        {
            Console.WriteLine($"[{level}]: {message}");
            if (data != null)
            {
                // Reference loops are ignored here so cyclic data does not throw while
                // serializing.
                var json = JsonConvert.SerializeObject(data, Formatting.Indented, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
                Console.WriteLine(json);
            }
        }
    }
}
