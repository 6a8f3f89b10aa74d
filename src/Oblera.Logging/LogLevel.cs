namespace Oblera.Logging;

/// <summary>
/// Error is 0. GetLogApiUrl compares by integer value, so reordering members changes routing.
/// </summary>
public enum LogLevel
{
    Error,
    Warning,
    Info,
    Debug
}
