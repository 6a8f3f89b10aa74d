/*
 * Wraps a single, untyped data value as an immutable record.
 */
namespace Oblera.Windows.Messages;

public record EventData(object? data) { }
