/*
 * Transport contract where Send writes one object and each Receive returns an enumerable of typed
 * items, which may hold several items or none.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Oblera.Windows.Messages
{
    public interface ICommunication
    {
        Task<IEnumerable<T>> Receive<T>(CancellationToken token);

        Task Send(object data, CancellationToken token);

    }
}
