/*
 * Carries a payload with its optional channel name and message metadata.
 */
namespace Oblera.Windows.Messages;

public record ChannelMessage(string? ChannelName, object? Payload, MessageMetadata? Metadata) {
}
