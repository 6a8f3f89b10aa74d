using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Oblera.Windows.Messages;

/// <summary>
/// Sends and receives JSON messages over one stream; each Receive call deserializes whatever a
/// single read returned, which may hold several messages.
/// </summary>
public class StreamCommunication : ICommunication
{
    public int BufferSize { get; init; } = 64*1024;

    Stream stream;

    JsonMessageSerializer serializer = new JsonMessageSerializer();

    public async Task<IEnumerable<T>> Receive<T>(CancellationToken token)
    {
        var data = await ReadAsync(token);
        return serializer.Deserialize<T>(data);
    }

    public async Task Send(object data, CancellationToken token)
    {
        var bytes = serializer.Serialize(data);
        await stream.WriteAsync(bytes, token);
    }

    public async Task<byte[]> ReadAsync(CancellationToken token)
    {
        // A fresh buffer of BufferSize bytes each call, so one read never returns more than that
        // many bytes.
        var buffer = new byte[BufferSize];
        var readBytes = await stream.ReadAsync(buffer, token);

        if (readBytes > BufferSize)
            throw new IOException("Read more bytes than the buffer length");

        // Copies only the bytes actually read; a read of zero at end of stream gives an empty
        // array.
        return buffer[..readBytes];
    }

    public StreamCommunication(Stream stream)
    {
        this.stream = stream;
    }
}
