namespace Oblera.Windows.Messages;

public class ChannelHub {
    public ICommunication? Communication { get; protected set; }
    public IDictionary<string, IChannel> Channels { get; init; }
    public ChannelHub(ICommunication? communication, IDictionary<string, IChannel> channels) {
        Channels = channels;
        Communication = communication;
    }

    protected ChannelHub(IDictionary<string, IChannel> channels) {
        Channels = channels;

    }

    public virtual async Task Run(CancellationToken token) {
        RegisterChannelEvents(token);
        while (!ShouldStopReceivingMessages(token)) {
            try {
                if (Communication == null) {
                    continue;
                }
                var messages = await Communication!.Receive<ChannelMessage>(token);

                Console.WriteLine($"Received {messages?.Count()} messages");
                if (messages != null) {
                    foreach (var message in messages) {
                        await HandleMessage(message, token);
                    }
                }
            } catch (Exception e) {
                if (!e.Message.Contains("Additional text encountered after finished reading JSON content")) {
                    throw;
                }
            }
        }
    }

    protected virtual bool ShouldStopReceivingMessages(CancellationToken token) {
        return token.IsCancellationRequested;
    }

    async private Task HandleMessage(ChannelMessage message, CancellationToken token) {
        if (message.ChannelName == null) {
            Console.WriteLine("Ignoring received message without channel name");
            return;
        }

        if (!Channels.ContainsKey(message.ChannelName)) {
            Console.WriteLine("Received missing channel name in a request " + message.ChannelName);
            return;
        }

        var channel = Channels[message.ChannelName];
        try {
            var response = OutgoingMessage.Response(await channel.HandleRequest(message.Payload!), message.Metadata);
            if (Communication != null) {
                await Communication.Send(response, token);
            }
        } catch (Exception e) {
            Console.WriteLine($"[{e}]: responds with error message to sender");
            if (Communication != null) {
                await Communication.Send(OutgoingMessage.Error(e, message.Metadata), token);
            }
        }
    }

    private bool channelEventsRegistered;
    private CancellationToken channelEventsToken;

    private void RegisterChannelEvents(CancellationToken token) {

        // Each run hands its token to the handlers, which are added only once.
        channelEventsToken = token;
        if (Communication == null || channelEventsRegistered) {
            return;
        }
        channelEventsRegistered = true;

        foreach (var channelName in Channels.Keys) {
            Channels[channelName].GeneralEvent += (name, data) => {
                var summary = OutgoingMessage.Event(name, data, new EventMetadata(channelName));

                Communication!.Send(summary, channelEventsToken);
            };
        }
    }
}
