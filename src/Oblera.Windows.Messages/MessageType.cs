/*
 * Names four message kinds: request, response, event and error.
 */
namespace Oblera.Windows.Messages;

public enum MessageType
{
    Request,
    Response,
    Event,
    Error,
}
