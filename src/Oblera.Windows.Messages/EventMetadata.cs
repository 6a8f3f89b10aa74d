/*
 * Records which channel, if any, an outgoing event belongs to.
 */
namespace Oblera.Windows.Messages;

public record EventMetadata(string? ChannelName) { }
