/*
 * Record of whether a process exists, with its optional path and name.
 */
namespace Oblera.Win32Channel.Win32Service
{
    public record ProcessDetails(
        bool exists,
        string? execPath,
        string? processName
    );
}
