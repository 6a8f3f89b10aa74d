using Oblera.Logging;

/// <summary>
/// Logs a warning: written locally, and posted to the log service of the environment.
/// </summary>
static class Logging
{
    public static void Run(string environment)
    {
        var logger = new ApplicationLogger("examples", environment);
        logger.Warning("Example warning", new { example = "logging" });
        Console.WriteLine($"Sent a warning to {new SumoLogger(environment).GetLogApiUrl(LogLevel.Warning)}");
        Thread.Sleep(3000);
    }
}
