using NextGenOperations;

/// <summary>
/// Does the EMR host's part for the plug-in: starts it on a UI thread and runs the message loop, so
/// its pipe oblera-ng-ops-&lt;pid&gt; serves requests until the program is stopped.
/// </summary>
static class PluginHost
{
    public static void Run(string configuration)
    {
        var thread = new Thread(() =>
        {
            using var form = new Form { Text = "Plug-in host", ShowInTaskbar = false };
            Console.WriteLine($"EntryPoint.Start returned {EntryPoint.Start(configuration)}; pipe {PipeServer.GetPipeName()}");
            Application.Run();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
    }
}
