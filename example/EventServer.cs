using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Fentania.Common.Connections.Connectors;
using Fentania.Common.Connections.Streams;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace Fentania.Common.Connections.Example;

/// <summary>
/// Plays the remote gRPC server on https://127.0.0.1 with a self-signed certificate, or on
/// http://127.0.0.1 with HTTP/2 alone: Publish hands every event to <see cref="Sender"/>, which
/// writes it to the Subscribe call it holds. GET / answers the connection's probe, and the token
/// stand-in answers the sign-in requests.
/// </summary>
public sealed class EventServer : IAsyncDisposable
{
    public const string ClientId = "example-service";
    public const string ClientSecret = "example-secret";

    private readonly WebApplication _app;

    public GrpcSendStream<Event> Sender { get; } = new();
    public TokenEndpoint Tokens { get; } = new(ClientId, ClientSecret);
    /// <summary>
    /// "method authorization" of every gRPC call the server took; a Subscribe call is held by then.
    /// </summary>
    public ConcurrentQueue<string> Authorizations { get; } = new();
    public Uri Address => new(_app.Urls.First());

    private EventServer(int port, bool https)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseShutdownTimeout(TimeSpan.Zero);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen =>
        {
            // Without TLS, Kestrel takes HTTP/2 only on an endpoint that serves HTTP/2 alone.
            listen.Protocols = https ? HttpProtocols.Http1AndHttp2 : HttpProtocols.Http2;
            if (https)
            {
                listen.UseHttps(CreateSelfSignedCertificate());
            }
        }));
        builder.Services.AddGrpc();
        builder.Services.AddSingleton(this);
        _app = builder.Build();
        _app.MapGrpcService<EventsService>();
        _app.MapGet("/", () => "Events server");
        _app.MapPost(TokenEndpoint.Path, async (HttpRequest request) => Tokens.Issue(await request.ReadFormAsync()));
    }

    /// <summary>
    /// Starts a server on the given port of 127.0.0.1, or on a free one.
    /// </summary>
    public static async Task<EventServer> StartAsync(int port = 0, bool https = true)
    {
        var server = new EventServer(port, https);
        await server._app.StartAsync();
        return server;
    }

    /// <summary>
    /// Options for a connection to this server, signed in with the client the token stand-in knows.
    /// </summary>
    public GrpcConnectionOptions ConnectionOptions() => new()
    {
        RemoteAddress = Address,
        AuthenticationEndpoint = Address.AbsoluteUri,
        Username = ClientId,
        Password = ClientSecret
    };

    public async ValueTask DisposeAsync()
    {
        await _app.DisposeAsync();
        Sender.Stop();
    }

    private static X509Certificate2 CreateSelfSignedCertificate()
    {
        using var key = ECDsa.Create();
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        var alternativeNames = new SubjectAlternativeNameBuilder();
        alternativeNames.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(alternativeNames.Build());
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
    }

    private sealed class EventsService(EventServer server) : Events.EventsBase
    {
        public override Task Subscribe(Empty request, IServerStreamWriter<Event> responseStream, ServerCallContext context)
        {
            var held = server.Sender.HandleClientEventStreamRequestAsync(responseStream, context);
            Record(context);
            return held;
        }

        public override async Task<Empty> Publish(IAsyncStreamReader<Event> requestStream, ServerCallContext context)
        {
            Record(context);
            await foreach (var @event in requestStream.ReadAllAsync(context.CancellationToken))
            {
                server.Sender.TrySendEvent(@event);
            }
            return new Empty();
        }

        private void Record(ServerCallContext context) =>
            server.Authorizations.Enqueue($"{context.Method} {context.RequestHeaders.GetValue("authorization")}");
    }
}
