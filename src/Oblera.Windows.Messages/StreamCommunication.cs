using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Oblera.Windows.Messages;

/// <summary>
/// Sends and receives JSON messages over one stream; each Receive call deserializes the messages
/// that the reads so far completed with a form feed, which may be several or none.
/// </summary>
public class StreamCommunication : ICommunication
{
    public int BufferSize { get; init; } = 64*1024;

    Stream stream;

    JsonMessageSerializer serializer = new JsonMessageSerializer();

    byte[] pending = [];

    public async Task<IEnumerable<T>> Receive<T>(CancellationToken token)
    {
        var data = pending.Concat(await ReadAsync(token)).ToArray();
        // A message larger than one read, or split across reads, waits for the rest.
        var end = Array.LastIndexOf(data, (byte)'\f') + 1;
        pending = data[end..];
        return serializer.Deserialize<T>(data[..end]);
    }

    SemaphoreSlim sending = new SemaphoreSlim(1);

    public async Task Send(object data, CancellationToken token)
    {
        var bytes = serializer.Serialize(data);
        // An event and a response can be sent at once; their writes must not overlap.
        await sending.WaitAsync(token);
        try
        {
            await stream.WriteAsync(bytes, token);
        }
        finally
        {
            sending.Release();
        }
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
