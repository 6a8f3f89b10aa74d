/*
 * Contract for answering request payloads asynchronously and raising general events that carry a
 * string and an object.
 */
using System;
using System.Threading.Tasks;

namespace Oblera.Windows.Messages;


public interface IChannel
{
    event Action<string, object> GeneralEvent;

    Task<object> HandleRequest(object payload);
}
