/*
 * Tags a message with an identifier string, kept as an immutable record.
 */
namespace Oblera.Windows.Messages;

public record MessageMetadata(string Id) {}
