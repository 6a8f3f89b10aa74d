/*
 * Shorthand methods that forward a message and optional data to Logger.Log at a fixed level, plus
 * a mapping from LogLevel to the lowercase name sent in log payloads.
 */
namespace Oblera.Logging;

public static class LoggerExtensions
{
    public static void Debug(this Logger logger, string message, object data = null)
    {
        logger.Log(LogLevel.Debug, message, data);
    }

    public static void Info(this Logger logger, string message, object data = null)
    {
        logger.Log(LogLevel.Info, message, data);
    }

    public static void Warning(this Logger logger, string message, object data = null)
    {
        logger.Log(LogLevel.Warning, message, data);
    }

    public static void Error(this Logger logger, string message, object data = null)
    {
        logger.Log(LogLevel.Error, message, data);
    }

    /// <summary>
    /// Debug and any other unlisted level map to "unknown", not "debug".
    /// </summary>
    public static string Stringify(this LogLevel level) =>
        level switch
        {
            LogLevel.Error => "error",
            LogLevel.Warning => "warning",
            LogLevel.Info => "info",
            _ => "unknown",
        };
}
