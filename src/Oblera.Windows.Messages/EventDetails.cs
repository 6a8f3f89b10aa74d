/*
 * Pairs an event name with the single argument it carried.
 */
namespace Oblera.Windows.Messages;

public record EventDetails(string Name, object? Argument) { }
