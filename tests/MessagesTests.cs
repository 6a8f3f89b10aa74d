using System.IO.Pipes;
using System.Text;
using Newtonsoft.Json.Linq;
using Oblera.Windows.Messages;

namespace Oblera.Tests;

public class MessagesTests
{
    public class Calculator
    {
        public int Add(int a, int b) => a + b;
        public void Fail() => throw new InvalidOperationException("failed on purpose");
    }

    [Fact]
    public async Task HubAnswersRequestsThroughRpcChannel()
    {
        var name = "oblera-test-" + Guid.NewGuid();
        using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous);
        using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await Task.WhenAll(server.WaitForConnectionAsync(), client.ConnectAsync());
        var hub = new ChannelHub(new StreamCommunication(server), new Dictionary<string, IChannel> { { "calc", new RpcChannel<Calculator>(new()) } });
        using var stop = new CancellationTokenSource();
        var running = Task.Run(() => hub.Run(stop.Token));
        var clientSide = new StreamCommunication(client);

        async Task<JObject> Call(string method, params object[] arguments)
        {
            await clientSide.Send(new { channelName = "calc", payload = new { methodName = method, arguments }, metadata = new { id = method } }, default);
            return (await clientSide.Receive<JObject>(default)).Single();
        }

        var response = await Call("Add", 2, 3);
        Assert.Equal((int)MessageType.Response, (int)response["type"]!);
        Assert.Equal(5, (int)response["payload"]!);
        Assert.Equal("Add", (string)response["metadata"]!["id"]!);
        var missing = await Call("Subtract", 1, 1);
        Assert.Equal((int)MessageType.Error, (int)missing["type"]!);
        Assert.Contains("doesn't have method: Subtract", (string)missing["payload"]!);
        var thrown = await Call("Fail");
        Assert.Equal((int)MessageType.Error, (int)thrown["type"]!);
        Assert.Contains("failed on purpose", (string)thrown["payload"]!);
        stop.Cancel();
        client.Dispose();
        Assert.Same(running, await Task.WhenAny(running, Task.Delay(5000)));
    }

    [Fact]
    public void SerializerSplitsFormFeedFramedMessages()
    {
        var serializer = new JsonMessageSerializer();
        var bytes = serializer.Serialize(new MessageMetadata("a")).Concat(serializer.Serialize(new MessageMetadata("b"))).ToArray();
        Assert.Equal("{\"id\":\"a\"}\f", Encoding.UTF8.GetString(serializer.Serialize(new MessageMetadata("a"))));
        Assert.Equal(new[] { "a", "b" }, serializer.Deserialize<MessageMetadata>(bytes).Select(m => m.Id));
    }
}
