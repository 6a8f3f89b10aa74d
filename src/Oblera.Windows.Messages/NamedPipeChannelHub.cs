using System.IO.Pipes;

namespace Oblera.Windows.Messages;

public class NamedPipeChannelHub: ChannelHub {
    public string PipeName { get; init; }
    public CancellationToken CancellationToken { get; private set; }

    private NamedPipeServerStream? stream = null;

    public NamedPipeChannelHub(string pipeName, IDictionary<string, IChannel> channels) : base(channels) {
        this.PipeName = pipeName;

        this.stream = new NamedPipeServerStream(
            pipeName,
            PipeDirection.InOut,
            1,
            PipeTransmissionMode.Message,
            PipeOptions.Asynchronous);

        this.Communication = new StreamCommunication(this.stream);
        this.CancellationToken = (new CancellationTokenSource()).Token;
    }

    public Task Run() {
        return Run(CancellationToken);
    }

    public override async Task Run(CancellationToken token) {

        while (true) {
            Console.WriteLine("Waiting for connection to pipe: " + PipeName);
            await this.stream!.WaitForConnectionAsync();
            Console.WriteLine("Received connection for pipe: " + PipeName);
            await base.Run(token);

            if (this.stream!.IsConnected) {
                Console.WriteLine("Stopped running although stream is still connected.");
                break;
            }

            Console.WriteLine("Disconnects current pipe stream becuase all clients disconnected.");
            this.stream.Disconnect();
        }
    }

    public void Disconnect() {
        if (this.stream != null) {
            Console.WriteLine("NamedPipeChannelHub disconnecting");
            if (this.stream.IsConnected) {
                this.stream.Disconnect();
            }
            this.stream.Dispose();
        }
    }

    protected override bool ShouldStopReceivingMessages(CancellationToken token) {
        return base.ShouldStopReceivingMessages(token) || !this.stream!.IsConnected;
    }
}
