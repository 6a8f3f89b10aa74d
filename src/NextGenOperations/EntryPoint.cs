using System;
using System.Threading.Tasks;

namespace NextGenOperations
{
    /// <summary>
    /// What the host calls, on its UI thread, to start the plug-in: a static method taking the
    /// configuration string and returning 0 once the pipe server is starting.
    /// </summary>
    public static class EntryPoint
    {
        private static PipeServer _pipeServer;

        public static int Start(string configuration)
        {
            try
            {
                SuccessAPIHelper.Configure(configuration);
                // Touched here so the UI thread's context is the one captured.
                var context = AppSynchronizationContextRetriever.Context;
                Util.Log("EntryPoint", "NextGenOperations started", Util.LogLevel.Info, SuccessAPIHelper.Status.STARTED);

                _pipeServer = new PipeServer();
                _pipeServer.OnPipeServerIsListening += () => Util.Log("EntryPoint", $"Listening on pipe {PipeServer.GetPipeName()}", Util.LogLevel.Info, SuccessAPIHelper.Status.SUCCESS);
                _pipeServer.OnError += error => Util.Log("EntryPoint", $"Pipe server error: {error}", Util.LogLevel.Error, SuccessAPIHelper.Status.FAILURE);
                Task.Run(() => _pipeServer.StartAsync());
                return 0;
            }
            catch (Exception e)
            {
                Util.Log("EntryPoint", $"Failed to start: {e}", Util.LogLevel.Error, SuccessAPIHelper.Status.FAILURE);
                return 1;
            }
        }
    }
}
