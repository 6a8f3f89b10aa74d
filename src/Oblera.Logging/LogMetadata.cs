namespace Oblera.Logging;

/// <summary>
/// Captures invaluable information about the local environment.
/// </summary>
public record LogMetadata
(
    string hostname,
    string username,
    string version,
    string processStartTime
);
