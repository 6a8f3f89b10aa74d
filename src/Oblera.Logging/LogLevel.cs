/*
 * Declares the four log severities, numbered 0 (Error) through 3 (Debug).
 */
namespace Oblera.Logging;

public enum LogLevel
{
    /// <summary>
    /// Only Error is sent to error.log; the other levels go to other.log.
    /// </summary>
    Error,
    Warning,
    Info,
    Debug
}
