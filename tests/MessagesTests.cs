using System.IO.Pipes;
using System.Text;
using Newtonsoft.Json.Linq;
using Oblera.Windows.Messages;

namespace Oblera.Tests;

public class MessagesTests
{
    public class Calculator
    {
        public event Action<object?>? Announced;
        public int Add(int a, int b) => a + b;
        public void Fail() => throw new InvalidOperationException("failed on purpose");
        public int Announce(int value)
        {
            Announced?.Invoke(value);
            return value;
        }
    }

    [Fact]
    public async Task HubAnswersRequestsThroughRpcChannel()
    {
        var name = "oblera-test-" + Guid.NewGuid();
        using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous);
        using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Each side's connect waits for the other, so both run together.
        await Task.WhenAll(server.WaitForConnectionAsync(), client.ConnectAsync());
        // A 16-byte buffer is smaller than any message here, so every message spans several reads.
        var hub = new ChannelHub(new StreamCommunication(server) { BufferSize = 16 }, new Dictionary<string, IChannel> { { "calc", new RpcChannel<Calculator>(new()) } });
        using var stop = new CancellationTokenSource();
        var running = Task.Run(() => hub.Run(stop.Token));
        var clientSide = new StreamCommunication(client);

        async Task<JObject> Call(string method, params object[] arguments)
        {
            await clientSide.Send(new { channelName = "calc", payload = new { methodName = method, arguments }, metadata = new { id = method } }, default);
            return (await clientSide.Receive<JObject>(default).WaitAsync(TimeSpan.FromSeconds(10))).Single();
        }

        var response = await Call("Add", 2, 3);
        Assert.Equal((int)MessageType.Response, (int)response["type"]!);
        // The payload is the method's return value.
        Assert.Equal(5, (int)response["payload"]!);
        Assert.Equal("Add", (string)response["metadata"]!["id"]!);
        var missing = await Call("Subtract", 1, 1);
        Assert.Equal((int)MessageType.Error, (int)missing["type"]!);
        Assert.Contains("doesn't have method: Subtract", (string)missing["payload"]!);
        var thrown = await Call("Fail");
        Assert.Equal((int)MessageType.Error, (int)thrown["type"]!);
        // The thrown exception's message travels in the error payload.
        Assert.Contains("failed on purpose", (string)thrown["payload"]!);
        // Cancelling and disconnecting must end Run within 5 s.
        stop.Cancel();
        client.Dispose();
        Assert.Same(running, await Task.WhenAny(running, Task.Delay(5000)));
    }

    [Fact]
    public void SerializerSplitsFormFeedFramedMessages()
    {
        var serializer = new JsonMessageSerializer();
        var bytes = serializer.Serialize(new MessageMetadata("a")).Concat(serializer.Serialize(new MessageMetadata("b"))).ToArray();
        // Each message is its JSON followed by a form feed.
        Assert.Equal("{\"id\":\"a\"}\f", Encoding.UTF8.GetString(serializer.Serialize(new MessageMetadata("a"))));
        // Concatenated frames split back into messages in their original order.
        Assert.Equal(new[] { "a", "b" }, serializer.Deserialize<MessageMetadata>(bytes).Select(m => m.Id));
    }
}

/// <summary>
/// In a process of its own: under Wine, the pipes of MessagesTests disturbed a later pipe of the same process.
/// </summary>
public class NamedPipeHubTests
{
    [Fact]
    public async Task NamedPipeHubSendsEachEventOnceToEachNextClient()
    {
        var name = "oblera-test-" + Guid.NewGuid();
        var hub = new NamedPipeChannelHub(name, new Dictionary<string, IChannel> { { "calc", new RpcChannel<MessagesTests.Calculator>(new()) } });
        // Run is never awaited. The hub keeps serving for the rest of the process.
        _ = Task.Run(() => hub.Run());
        // The second round proves the hub accepts a new client after the first disconnects.
        for (var round = 0; round < 2; round++)
        {
            using var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(10000);
            pipe.ReadMode = PipeTransmissionMode.Message;
            var clientSide = new StreamCommunication(pipe);
            await clientSide.Send(new { channelName = "calc", payload = new { methodName = "Announce", arguments = new[] { round } }, metadata = new { id = "announce" } }, default);
            var types = new List<MessageType>();
            // The event and the response may arrive in separate receives.
            while (!types.Contains(MessageType.Response))
            {
                types.AddRange((await clientSide.Receive<JObject>(default).WaitAsync(TimeSpan.FromSeconds(10))).Select(m => (MessageType)(int)m["type"]!));
            }
            // Announce raises its event before returning, so the event comes first, and only once
            // per client.
            Assert.Equal(new[] { MessageType.Event, MessageType.Response }, types);
        }
    }
}
