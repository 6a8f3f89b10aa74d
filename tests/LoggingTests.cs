using System.Reflection;
using Newtonsoft.Json.Linq;
using Oblera.Logging;

namespace Oblera.Tests;

/// <summary>
/// Needs the log service stand-in (stubs/LogService/start.sh), whose records file the test command
/// names in OBLERA_LOG_RECORDS.
/// </summary>
public class LoggingTests
{
    /// <summary>
    /// When the variable is unset, the static initializer throws and every test in this class
    /// fails.
    /// </summary>
    private static readonly string Records = Environment.GetEnvironmentVariable("OBLERA_LOG_RECORDS") ?? throw new InvalidOperationException("OBLERA_LOG_RECORDS is not set");

    private static JObject? WaitForRecord(string message, int seconds = 30)
    {
        // The records file is polled every 200 ms until the deadline.
        for (var until = DateTime.Now.AddSeconds(seconds); DateTime.Now < until; Thread.Sleep(200))
        {
            // Each line is one JSON record, with the logged message under body.body.
            var record = File.ReadAllLines(Records).Select(JObject.Parse).FirstOrDefault(r => (string?)r["body"]?["body"]?["message"] == message);
            if (record != null)
            {
                return record;
            }
        }
        return null;
    }

    [Fact]
    public void EntriesOtherThanDebugReachTheServiceOfTheirEnvironment()
    {
        // A fresh id keeps records from earlier runs out of these checks.
        var id = Guid.NewGuid().ToString();
        new ApplicationLogger("agent", "production").Warning("warning " + id, new { window = 42 });
        new ApplicationLogger("agent", "development").CreatedScoped("hub").Error("error " + id);
        new ApplicationLogger("agent", "staging").Info("info " + id);
        // Debug entries must never be sent, even in production.
        new ApplicationLogger("agent", "production").Debug("debug " + id);

        var warning = WaitForRecord("warning " + id)!;
        // Warnings go to /other.log and errors to /error.log. The host follows the environment.
        Assert.Equal(("client-logs.service.example", "/other.log"), ((string)warning["host"]!, (string)warning["path"]!));
        var body = warning["body"]!["body"]!;
        Assert.Equal(("warning", "agent", 42), ((string)body["level"]!, (string)body["microservice"]!, (int)body["data"]!["metadata"]!["details"]!["window"]!));
        Assert.Equal((Environment.MachineName, Environment.UserName), ((string)body["data"]!["process_metadata"]!["hostname"]!, (string)body["data"]!["process_metadata"]!["username"]!));

        var error = WaitForRecord("error " + id)!;
        // A scoped logger reports its microservice as "parent>scope".
        Assert.Equal(("client-logs.dev.service-dev.example", "/error.log", "agent>hub"), ((string)error["host"]!, (string)error["path"]!, (string)error["body"]!["body"]!["microservice"]!));
        Assert.Equal("client-logs.staging.service.example", (string)WaitForRecord("info " + id)!["host"]!);
        // A record is expected to be absent, so a short 3 s wait is enough.
        Assert.Null(WaitForRecord("debug " + id, 3));
    }

    [Fact]
    public void AtMostAThousandEntriesAnHourAreSent()
    {
        // The counter is private and static, so it is shared by all loggers. Setting it to 999
        // makes the next entry the thousandth.
        var count = typeof(ApplicationLogger).GetField("_logsSentInTheLastHour", BindingFlags.NonPublic | BindingFlags.Static)!;
        count.SetValue(null, 999);
        var id = Guid.NewGuid().ToString();
        var logger = new ApplicationLogger("agent", "production");
        logger.Info("thousandth " + id);
        Assert.NotNull(WaitForRecord("thousandth " + id));
        logger.Info("thousand and first " + id);
        Assert.Null(WaitForRecord("thousand and first " + id, 3));
        // The counter is reset so later tests can still send.
        count.SetValue(null, 0);
    }

    private class FailingLogger : Logger
    {
        /// <summary>
        /// The exception is thrown directly instead of being returned as a faulted task. UnsafeLog
        /// must wrap it either way.
        /// </summary>
        protected override Task LogAsync(LogLevel level, string message, object data = null) => throw new IOException("disk full");
    }

    [Fact]
    public async Task UnsafeLogWrapsTheFailure()
    {
        var failure = await Assert.ThrowsAsync<LogException>(() => new FailingLogger().UnsafeLog(LogLevel.Error, "lost"));
        Assert.Equal("disk full", Assert.IsType<IOException>(failure.OriginalException).Message);
    }
}
