using Oblera.Windows.Tracing;

/// <summary>
/// Prints every process that starts, until Enter is pressed (Windows, as Administrator).
/// </summary>
static class ProcessTracing
{
    public static void Run()
    {
        var tracer = new EventTracer();
        tracer.OnProcessStart += (time, data) => Console.WriteLine($"{time:T} {data.ProcessID} {data.ImageFileName}");
        tracer.Trace();
        new Thread(tracer.Process) { IsBackground = true }.Start();
        Console.ReadLine();
        tracer.Stop();
    }
}
