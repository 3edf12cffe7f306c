/*
 * Runs the example's EventsConnection against EventServer instances in the same process. The tests
 * cover rejected options, the token on every call over https and over plain HTTP/2, reconnecting
 * after the server or its stream goes away, Disconnect and Dispose, and the certificate validation
 * callback. ConnectAsync waits for OnConnected and then feeds each received event's text into a
 * channel, so NextAsync reads events in arrival order. Raised turns the next firing of an event
 * into a Task. Each wait is bounded by Timeout.
 */
using System.Threading.Channels;
using Fentania.Common.Connections.Connectors;
using Fentania.Common.Connections.Example;

namespace Fentania.Common.Connections.Tests;

/// <summary>
/// The example's caller against the example's server, each test on a free port of 127.0.0.1.
/// </summary>
public class ConnectionTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The first case gives an empty sign-in endpoint and the second a username of only a space;
    /// each expects the message to name the option that was rejected.
    /// </summary>
    [Theory]
    [InlineData("", "service", "'AuthenticationEndpoint'")]
    [InlineData("https://127.0.0.1:1", " ", "'Username'")]
    public void ConnectWithoutASignInOptionThrowsNamingIt(string authenticationEndpoint, string username, string field)
    {
        using var connection = new EventsConnection();
        var options = new GrpcConnectionOptions
        {
            RemoteAddress = new Uri("https://127.0.0.1:1"),
            AuthenticationEndpoint = authenticationEndpoint,
            Username = username,
            Password = "secret"
        };

        // The exception comes from Connect itself, before any attempt to reach the address.
        var failed = Assert.Throws<NullReferenceException>(() => connection.Connect(options));
        Assert.Contains(field, failed.Message);
    }

    [Fact]
    public async Task ConnectsAndExchangesEventsOnCallsThatCarryTheIssuedToken()
    {
        await using var server = await EventServer.StartAsync();
        // Nothing in the test sets Plain, so the NotNull check below shows that the connection
        // fills this extra client property when it connects.
        await using var connection = new ConnectionWithPlainClient();
        var received = await ConnectAsync(connection, server.ConnectionOptions());

        Send(connection, "one", "two");

        Assert.Equal("one", await NextAsync(received));
        Assert.Equal("two", await NextAsync(received));
        Assert.NotNull(connection.Plain);
        // Both calls are expected to carry the token issued last by this server's token endpoint.
        var authorization = $"Bearer {server.Tokens.LastToken}";
        // The server records a Subscribe call just after it hands the call to its sender.
        Assert.True(SpinWait.SpinUntil(() => server.Authorizations.Count == 2, Timeout));
        // Order() sorts the two entries, so the check does not depend on whether Publish or
        // Subscribe reached the server first.
        Assert.Equal([$"/example.Events/Publish {authorization}", $"/example.Events/Subscribe {authorization}"], server.Authorizations.Order());
    }

    [Fact]
    public async Task PutsTheTokenOnCallsToAPlainHttpAddress()
    {
        // The http server takes HTTP/2 alone, where the probe's GET fails, so the sign-in is on the
        // https one and the call is made without waiting for the probe.
        await using var signIn = await EventServer.StartAsync();
        await using var server = await EventServer.StartAsync(https: false);
        await using var connection = new ConnectionWithPlainClient();
        var options = signIn.ConnectionOptions();
        // Sign-in uses the https server's token endpoint, while the calls go to the plain-HTTP
        // server.
        options.RemoteAddress = server.Address;

        connection.Connect(options);
        // Completing the request stream at once ends the Publish call, so the plain-HTTP server
        // records exactly one authorization.
        using var call = connection.Plain!.Publish();
        await call.RequestStream.CompleteAsync();
        await call.ResponseAsync.WaitAsync(Timeout);

        // The failing probes reset the token, so the call may carry one issued before the last.
        Assert.Matches("^/example.Events/Publish Bearer [0-9A-F]{64}$", Assert.Single(server.Authorizations));
    }

    [Fact]
    public async Task ReportsTheLostServerAndConnectsAgainWithANewTokenOnceItIsBack()
    {
        var server = await EventServer.StartAsync();
        await using var connection = new EventsConnection();
        var received = await ConnectAsync(connection, server.ConnectionOptions());
        // These handlers are assigned only after the first connect, so they catch the loss and the
        // next connect rather than the first one.
        var lost = Raised(handler => connection.OnConnectionLost = handler);
        var connected = Raised(handler => connection.OnConnected = handler);

        // The port is kept so that the restarted server listens on the address the connection is
        // still trying.
        var port = server.Address.Port;
        // The server is disposed in the middle of the test, which is why it is not declared with
        // await using.
        await server.DisposeAsync();
        await lost.WaitAsync(Timeout);
        Assert.Equal(ConnectorConnectionState.Disconnected, connection.ConnectionState);

        await using var restarted = await EventServer.StartAsync(port);
        await connected.WaitAsync(Timeout);
        Send(connection, "back");
        Assert.Equal("back", await NextAsync(received));
        // The restarted server has its own token endpoint, so its LastToken on the new Subscribe
        // call shows that the connection signed in again.
        var subscribe = $"/example.Events/Subscribe Bearer {restarted.Tokens.LastToken}";
        Assert.True(SpinWait.SpinUntil(() => restarted.Authorizations.Contains(subscribe), Timeout));
    }

    [Fact]
    public async Task AStreamThatTheServerEndsIsReportedAndReadAgainOnANewCall()
    {
        await using var server = await EventServer.StartAsync();
        await using var connection = new EventsConnection();
        var received = await ConnectAsync(connection, server.ConnectionOptions());
        var lost = Raised(handler => connection.OnConnectionLost = handler);
        var connected = Raised(handler => connection.OnConnected = handler);
        Send(connection, "held");
        Assert.Equal("held", await NextAsync(received));

        // Stopping the server's sender ends the held Subscribe call from the server side while the
        // connection stays up.
        server.Sender.Stop();
        await lost.WaitAsync(Timeout);
        await connected.WaitAsync(Timeout);
        // The stopped sender takes events again once the new Subscribe call is held.
        Assert.True(SpinWait.SpinUntil(() => server.Authorizations.Count(call => call.StartsWith("/example.Events/Subscribe")) == 2, Timeout));

        Send(connection, "again");
        Assert.Equal("again", await NextAsync(received));
    }

    [Fact]
    public async Task DisconnectAndDisposeLeaveItDisconnectedAndItConnectsAgain()
    {
        await using var server = await EventServer.StartAsync();
        // It is not declared with using because the test disposes it explicitly and then connects
        // it again.
        var connection = new EventsConnection();
        await ConnectAsync(connection, server.ConnectionOptions());
        await connection.DisconnectAsync();
        Assert.Equal(ConnectorConnectionState.Disconnected, connection.ConnectionState);

        await ConnectAsync(connection, server.ConnectionOptions());
        connection.Dispose();
        Assert.Equal(ConnectorConnectionState.Disconnected, connection.ConnectionState);

        var received = await ConnectAsync(connection, server.ConnectionOptions());
        Send(connection, "connected again");
        Assert.Equal("connected again", await NextAsync(received));
        await connection.DisconnectAsync();

        // A second connection checks that DisposeAsync leaves it Disconnected, as Dispose did
        // above.
        var other = new EventsConnection();
        await ConnectAsync(other, server.ConnectionOptions());
        await other.DisposeAsync();
        Assert.Equal(ConnectorConnectionState.Disconnected, other.ConnectionState);
    }

    [Fact]
    public async Task DisconnectWhileTheServerIsAwayStopsWatchingForIt()
    {
        var server = await EventServer.StartAsync();
        var options = server.ConnectionOptions();
        // The server is gone before Connect, so the connection starts by watching for it instead
        // of connecting.
        await server.DisposeAsync();
        await using var connection = new EventsConnection();
        connection.Connect(options);
        await connection.DisconnectAsync();

        await using var restarted = await EventServer.StartAsync(options.RemoteAddress.Port);
        // A watcher signs in before each probe, and probes every 5 s.
        await Task.Delay(TimeSpan.FromSeconds(7));
        // A null LastToken means that no sign-in request reached the restarted server within the 7
        // s wait.
        Assert.Null(restarted.Tokens.LastToken);
    }

    [Fact]
    public async Task WithSslVerificationTheValidationCallbackDecides()
    {
        await using var server = await EventServer.StartAsync();
        await using var connection = new EventsConnection();
        // The test writes this flag and the callback reads it, possibly on another thread, hence
        // the Volatile reads and writes.
        var accept = false;
        var asked = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var options = server.ConnectionOptions();
        // With verification on, the self-signed certificate is accepted only when the callback
        // returns true.
        options.DisableSslVerification = false;
        options.RemoteCertificateValidationCallback = (_, _, _, _) =>
        {
            asked.TrySetResult();
            return Volatile.Read(ref accept);
        };

        // The connect is started but not awaited, so the state can be checked while the callback
        // still rejects the certificate.
        var connecting = ConnectAsync(connection, options);
        await asked.Task.WaitAsync(Timeout);
        // The extra second gives a rejected attempt time to settle before the state is checked.
        await Task.Delay(TimeSpan.FromSeconds(1));
        Assert.Equal(ConnectorConnectionState.Disconnected, connection.ConnectionState);

        // Once the flag is true, a later attempt passes validation and the pending connect
        // completes.
        Volatile.Write(ref accept, true);
        await connecting;
    }

    private static async Task<ChannelReader<string>> ConnectAsync(EventsConnection connection, GrpcConnectionOptions options)
    {
        // The handler is set before Connect so that an OnConnected raised quickly cannot be
        // missed.
        var connected = Raised(handler => connection.OnConnected = handler);
        connection.Connect(options);
        await connected.WaitAsync(Timeout);
        var received = Channel.CreateUnbounded<string>();
        // The handler is attached only after OnConnected because Client is set by the connection;
        // TryWrite always succeeds on an unbounded channel.
        connection.Client!.Received.EventReceived += (_, @event) => Task.FromResult(received.Writer.TryWrite(@event.Text));
        return received.Reader;
    }

    private static Task Raised(Action<EventHandler> subscribe)
    {
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline on the
        // thread that raises the event.
        var raised = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe((_, _) => raised.TrySetResult());
        return raised.Task;
    }

    private static void Send(EventsConnection connection, params string[] texts)
    {
        foreach (var text in texts)
        {
            // A false return means the sender refused the event, so the test fails at the send
            // instead of at a later read.
            Assert.True(connection.Client!.Sender.TrySendEvent(new Event { Text = text }));
        }
    }

    private static async Task<string> NextAsync(ChannelReader<string> received) =>
        await received.ReadAsync().AsTask().WaitAsync(Timeout);

    private sealed class ConnectionWithPlainClient : EventsConnection
    {
        public Events.EventsClient? Plain { get; set; }
    }
}
