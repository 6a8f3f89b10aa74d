/*
 * Binds the two snake_case JSON fields of an event's context payload.
 */
using System.Text.Json.Serialization;

namespace Oblera.Windows.DllEvents
{
    public record DllEventContext(
        [property: JsonPropertyName("injection_identifier")] string injection_identifier,
        [property: JsonPropertyName("status")] string status);
}
