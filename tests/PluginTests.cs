using System.IO.Pipes;
using System.Text;
using Newtonsoft.Json.Linq;
using NextGenOperations;

namespace Oblera.Tests;

public class PluginTests
{
    private static async Task<JObject> Request(NamedPipeClientStream pipe, string request)
    {
        var bytes = Encoding.UTF8.GetBytes(request);
        await pipe.WriteAsync(bytes);
        var reply = new List<byte>();
        var buffer = new byte[8192];
        while (!reply.Contains((byte)'\f'))
        {
            var read = await pipe.ReadAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(30));
            Assert.NotEqual(0, read);
            reply.AddRange(buffer.Take(read));
        }
        return JObject.Parse(Encoding.UTF8.GetString(reply.ToArray()).TrimEnd('\f'));
    }

    private static async Task<NamedPipeClientStream> Connect()
    {
        var pipe = new NamedPipeClientStream(".", PipeServer.GetPipeName(), PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(30000);
        pipe.ReadMode = PipeTransmissionMode.Message;
        return pipe;
    }

    [Fact]
    public async Task StartsServesAndDispatchesRequestsAndReportsOnceConfigured()
    {
        using var listener = new EventSenderTests.ObleraListener();
        SuccessAPIHelper.ObleraSendEvent("before configuration", SuccessAPIHelper.Status.STARTED);
        SuccessAPIHelper.Configure("{\"injection_identifier\": 42}");
        SuccessAPIHelper.ObleraSendEvent("number identifier", SuccessAPIHelper.Status.STARTED);
        Assert.Empty(listener.Events);

        using var host = new TestForm(form => Assert.Equal(0, EntryPoint.Start("{\"injection_identifier\": \"injection-7\", \"other\": \"x\"}")));
        using (var pipe = await Connect())
        {
            Assert.Equal("Invalid JSON input", (string)(await Request(pipe, "not json"))["error"]!["message"]!);
            var noOpType = await Request(pipe, "{\"metadata\": {\"id\": \"m1\"}}");
            Assert.Equal(("Invalid JSON input", "m1"), ((string)noOpType["error"]!["message"]!, (string)noOpType["metadata"]!["id"]!));
            Assert.Contains("Unknown opType: Nothing", (string)(await Request(pipe, "{\"opType\": \"Nothing\"}"))["error"]!["message"]!);
            Assert.Contains("Unknown opType: Mfc.CView_m_pDocument", (string)(await Request(pipe, "{\"opType\": \"Mfc.CView_m_pDocument\"}"))["error"]!["message"]!);
            Assert.Contains("Missing parameter practiceId", (string)(await Request(pipe, "{\"opType\": \"GetDiagnosisCodeLibId\"}"))["error"]!["message"]!);
        }
        var reconnect = System.Diagnostics.Stopwatch.StartNew();
        using (var pipe = await Connect())
        {
            Assert.True(reconnect.Elapsed < TimeSpan.FromSeconds(3), $"the next client waited {reconnect.Elapsed}");
            var hostOperation = await Request(pipe, "{\"opType\": \"GetCurrentEnvUserId\", \"metadata\": {\"id\": \"m2\"}}");
            Assert.Contains("NextGen.EMR.Cache", (string)hostOperation["error"]!["message"]!);
            Assert.Equal("m2", (string)hostOperation["metadata"]!["id"]!);
        }

        lock (listener.Events)
        {
            var contexts = listener.Events.Where(e => e.EventId == 1).Select(e => JObject.Parse((string)e.Payload![2]!)).ToList();
            Assert.Contains(contexts, context => (string)context["status"]! == "started");
            Assert.Contains(contexts, context => (string)context["status"]! == "success");
            Assert.All(contexts, context => Assert.Equal(new[] { "injection_identifier", "status" }, context.Properties().Select(p => p.Name)));
            Assert.All(contexts, context => Assert.Equal("injection-7", (string)context["injection_identifier"]!));
        }
    }
}
