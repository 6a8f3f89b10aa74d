using Oblera.Windows.DllEvents;

/// <summary>
/// Prints the ObleraEventProvider events of every process, until Enter is pressed (Windows, as
/// Administrator).
/// </summary>
static class DllEvents
{
    public static void Run()
    {
        DllEventConsumer.Instance.OnDllEvent += (_, e) => Console.WriteLine($"{e.Event.TimeStamp:T} {e.Event.PID} {e.Event.Component}: {e.Event.Message} ({e.Event.Context?.status})");
        new Thread(() => DllEventConsumer.Instance.Run(Path.Combine(AppContext.BaseDirectory, "manifests"))) { IsBackground = true }.Start();
        Console.ReadLine();
        DllEventConsumer.Instance.Stop();
    }
}
