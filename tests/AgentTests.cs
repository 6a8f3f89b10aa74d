using System.Diagnostics;
using System.IO.Pipes;
using Newtonsoft.Json.Linq;
using Oblera.Windows.Messages;

namespace Oblera.Tests;

/// <summary>
/// The published agent, started as its users start it, next to the tests' own folder.
/// </summary>
public sealed class AgentProcess : IDisposable
{
    /// <summary>
    /// The agent starts when the fixture is built and serves every test in this class. Its path is
    /// relative to the tests' output folder.
    /// </summary>
    public Process Process { get; } = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "..", "agent", "Oblera.Windows.Agent.exe")) { UseShellExecute = false })!;

    /// <summary>
    /// Kill ends the agent without letting it shut down, so nothing it would do on a normal exit is
    /// tested here.
    /// </summary>
    public void Dispose() => Process.Kill();
}

public class AgentTests : IClassFixture<AgentProcess>
{
    private readonly AgentProcess agent;

    public AgentTests(AgentProcess agent) => this.agent = agent;

    private static async Task<(NamedPipeClientStream Pipe, StreamCommunication Client)> Connect()
    {
        // The pipe name carries the user name, so the agent serves one pipe per user.
        var pipe = new NamedPipeClientStream(".", "oblera-connect-windows-agent-" + Environment.UserName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(60000);
        // ReadMode can only be set once the pipe is connected. Message mode keeps each reply
        // whole.
        pipe.ReadMode = PipeTransmissionMode.Message;
        return (pipe, new StreamCommunication(pipe));
    }

    private static async Task<JObject> Call(StreamCommunication client, string channel, string method, params object[] arguments)
    {
        await client.Send(new { channelName = channel, payload = new { methodName = method, arguments }, metadata = new { id = channel + "." + method } }, default);
        // Each call expects exactly one reply in one receive and gives up after 60 s.
        var reply = (await client.Receive<JObject>(default).WaitAsync(TimeSpan.FromSeconds(60))).Single();
        // The reply echoes the request's id. A stray reply left from an earlier message fails
        // here.
        Assert.Equal(channel + "." + method, (string)reply["metadata"]!["id"]!);
        return reply;
    }

    [Fact]
    public async Task AnswersEveryChannelAndServesTheNextClient()
    {
        // The first client connects and then disconnects. The second Connect proves the agent
        // takes the next client.
        var (firstPipe, firstClient) = await Connect();
        using (firstPipe)
        {
            Assert.Equal((int)MessageType.Response, (int)(await Call(firstClient, "health", "GetHashCode"))["type"]!);
        }

        using var window = new TestForm(form => form.Text = "Agent target");
        var (pipe, client) = await Connect();
        using (pipe)
        {
            var found = await Call(client, "win32Finder", "GetWindowsByCriteria", Environment.ProcessId, new Dictionary<string, string> { { "titleRe", "^Agent target$" } }, new[] { "windowTitle" });
            Assert.Equal((int)MessageType.Response, (int)found["type"]!);
            // The handle is read on the form's UI thread.
            var handle = window.Invoke(() => (long)window.Form.Handle);
            Assert.Equal(handle, (long)found["payload"]!["results"]!.Single()["handle"]!["value"]!);
            Assert.Equal("Agent target", (string)found["payload"]!["results"]![0]!["attributes"]!["windowTitle"]!["attributeValue"]!);

            var url = await Call(client, "uiaFinder", "GetUrl", handle);
            // A plain form has no URL, so the payload is an empty string rather than an error.
            Assert.Equal(((int)MessageType.Response, ""), ((int)url["type"]!, (string)url["payload"]!));

            // Handle 0 must come back as an error message instead of ending the agent.
            var vision = await Call(client, "ComputerVision", "RunPredictions", 0, "http://127.0.0.1:9/");
            Assert.Equal((int)MessageType.Error, (int)vision["type"]!);
            Assert.Contains("Invalid window handle", (string)vision["payload"]!);

            // Neither message may get a reply: one has no channel, the other an unknown channel.
            // If either did, the next Call would read that reply and fail its id check.
            await client.Send(new { payload = new { methodName = "ToString", arguments = Array.Empty<object>() }, metadata = new { id = "none" } }, default);
            await client.Send(new { channelName = "nowhere", payload = new { methodName = "ToString", arguments = Array.Empty<object>() }, metadata = new { id = "nowhere" } }, default);
            var health = await Call(client, "health", "ToString");
            Assert.Equal(((int)MessageType.Response, "Oblera.Windows.Agent.Health"), ((int)health["type"]!, (string)health["payload"]!));

            // The channel exists but the method does not.
            var missing = await Call(client, "files", "Delete", "C:/");
            Assert.Equal((int)MessageType.Error, (int)missing["type"]!);
            Assert.Contains("doesn't have method: Delete", (string)missing["payload"]!);
        }

        Assert.False(agent.Process.HasExited);
    }

    [Fact]
    public async Task KeepsItsMessageLoopRunningWhileThePipeCannotBeCreated()
    {
        (await Connect()).Pipe.Dispose();
        // The fixture's agent already owns the pipe, so this second agent cannot create it. Its UI
        // thread must still reach idle within 30 s.
        using var second = new AgentProcess();
        Assert.True(second.Process.WaitForInputIdle(30000), "the second agent's UI thread never waited for messages");
    }
}
