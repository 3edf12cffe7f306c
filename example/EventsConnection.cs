using System.Collections.Immutable;
using Fentania.Common.Connections.Clients;
using Fentania.Common.Connections.Connectors;
using Fentania.Common.Connections.Streams;
using Grpc.Net.Client;

namespace Fentania.Common.Connections.Example;

/// <summary>
/// Plays the caller: Connect creates <see cref="Client"/>, and each time the connection is made its
/// event streams are started on new calls.
/// </summary>
public class EventsConnection : GrpcConnectionBase
{
    public EventsControllerClient? Client { get; set; }
}

/// <summary>
/// The generated Events client with its event streams: <see cref="Received"/> reads Subscribe and
/// <see cref="Sender"/> writes Publish.
/// </summary>
public class EventsControllerClient : Events.EventsClient, IControllerClient
{
    public EventsControllerClient(GrpcChannel channel) : base(channel)
    {
        Received = new GrpcReceiveStream<Event>(Subscribe);
        Sender = new GrpcSendStream<Event>(Publish);
        EventStreams = [Received, Sender];
    }

    public GrpcReceiveStream<Event> Received { get; }
    public GrpcSendStream<Event> Sender { get; }
    public ImmutableArray<GrpcStreamBase> EventStreams { get; }
}
