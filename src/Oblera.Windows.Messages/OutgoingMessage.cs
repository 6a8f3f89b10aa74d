/*
 * Shapes each outbound message as a type, payload and metadata, with factories for events,
 * responses and errors.
 */
namespace Oblera.Windows.Messages;

public record OutgoingMessage(MessageType Type, object? Payload, object? Metadata) {
    public static OutgoingMessage Event(string name, object? argument, EventMetadata metadata) =>
        new OutgoingMessage(MessageType.Event, new EventDetails(name, argument), metadata);

    public static OutgoingMessage Response(object? argument, object? metadata) =>
        new OutgoingMessage(MessageType.Response, argument, metadata);

    /// <summary>
    /// Errors travel as text: the exception's ToString and its inner exception, in square brackets.
    /// </summary>
    public static OutgoingMessage Error(Exception exception, object? metadata) =>
        new OutgoingMessage(MessageType.Error, $"[{exception} : {exception.InnerException}]", metadata);
}
