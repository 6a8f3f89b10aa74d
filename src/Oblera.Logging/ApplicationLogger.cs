using System.Diagnostics;
using System.Threading.Tasks;
using System.Timers;

namespace Oblera.Logging;

public class ApplicationLogger : Logger
{
    static Logger LocalLogger = new DebugLogger();
    public string Scope { get; set; }
    public string Environment { get; init; }

    static readonly Object _lockObject = new Object();
    static int _logsSentInTheLastHour = 0;

    private SumoLogger RemoteLogger = null;

    private const int MaxLogsInAnHour = 1_000;

    public ApplicationLogger(string scope, string environment)
    {
        Scope = scope;
        Environment = environment;
        RemoteLogger = new SumoLogger(environment) { Scope = scope };

        InitializeLogsCountResetTimer();
    }

    public Logger CreatedScoped(string scope)
    {
        return new ApplicationLogger(Scope + ">" + scope, Environment);
    }

    protected override async Task LogAsync(LogLevel level, string message, dynamic data = null)
    {
        // Every entry is written locally first, including debug ones and ones dropped by the
        // hourly cap.
        LocalLogger.Log(level, message, data);

        // The cap is checked before the debug filter, so once 1,000 entries were sent, each later
        // entry also writes a local throttling message.
        if (_logsSentInTheLastHour >= MaxLogsInAnHour)
        {
            LocalLogger.Debug("Throttling: Max logs per hour reached. Log not sent.");
            return;
        }

        if (level == LogLevel.Debug)
            return;

        lock (_lockObject)
        {
            // The count is read outside the lock, so concurrent calls can push it slightly past
            // the cap.
            _logsSentInTheLastHour++;
        }

        // Scope is copied on each call because the Scope setter can change after construction.
        RemoteLogger.Scope = Scope;
        RemoteLogger.Log(level, message, data);
    }

    static System.Timers.Timer _logsCountResetTimer;

    /// <summary>
    /// The first logger starts the one hourly timer that clears the static count shared by all
    /// instances.
    /// </summary>
    private void InitializeLogsCountResetTimer()
    {
        lock (_lockObject)
        {
            if (_logsCountResetTimer != null)
                return;
            _logsCountResetTimer = new System.Timers.Timer(60 * 60 * 1000);
        }
        // Reset remote log count metric every one hour
        var timer = _logsCountResetTimer;
        timer.Start();

        timer.Elapsed += (sender, args) =>
        {
            _logsSentInTheLastHour = 0;
        };
    }
}
