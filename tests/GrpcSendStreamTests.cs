/*
 * Runs GrpcSendStream<Event> with in-memory response streams and call contexts, without a network.
 * Subscriber records the text of each written event in a channel for NextAsync to await, and it
 * can hold every write open so that the queue fills. CallContext takes its cancellation token from
 * the Subscriber's Call source, so cancelling that source ends the call. The tests cover handing
 * over between subscribers, both full-queue modes, Stop after a writer that is not a response
 * stream, and reusing ServerStreamWriterComposite.
 */
using System.Threading.Channels;
using Fentania.Common.Connections.Example;
using Fentania.Common.Connections.Streams;
using Grpc.Core;

namespace Fentania.Common.Connections.Tests;

/// <summary>
/// A sender made without a request delegate, as a server's service method holds it.
/// </summary>
public class GrpcSendStreamTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    [Fact]
    public async Task ServesEachSubscriberThatComesAfterOrReplacesTheHeldOneUntilStopped()
    {
        // With no request delegate, the sender only serves the response streams handed to it.
        var sender = new GrpcSendStream<Event>();
        var first = new Subscriber();
        var firstCall = sender.HandleClientEventStreamRequestAsync(first, first.Context);
        Assert.True(sender.TrySendEvent(new Event { Text = "one" }));
        Assert.Equal("one", await first.NextAsync());

        // Cancelling the first call's token ends its held call, and the next subscriber is then
        // served.
        await first.Call.CancelAsync();
        await firstCall.WaitAsync(Timeout);
        var second = new Subscriber();
        var secondCall = sender.HandleClientEventStreamRequestAsync(second, second.Context);
        Assert.True(sender.TrySendEvent(new Event { Text = "two" }));
        Assert.Equal("two", await second.NextAsync());

        var third = new Subscriber();
        // A new subscriber replaces the held one: the second call completes without being
        // cancelled, and later events go to the third.
        var thirdCall = sender.HandleClientEventStreamRequestAsync(third, third.Context);
        await secondCall.WaitAsync(Timeout);
        Assert.True(sender.TrySendEvent(new Event { Text = "three" }));
        Assert.Equal("three", await third.NextAsync());

        sender.Stop();
        // Stop ends the call that is still held.
        await thirdCall.WaitAsync(Timeout);
    }

    [Fact]
    public async Task AFullQueueFailsTheHeldCallWithResourceExhaustedUnlessTheOldestEventIsDropped()
    {
        var sender = new GrpcSendStream<Event>(channelMessageCapacity: 1);
        var stuck = new Subscriber(blocksWrites: true);
        var held = sender.HandleClientEventStreamRequestAsync(stuck, stuck.Context);
        // The stuck subscriber takes "taken" and never finishes writing it, so "queued" then fills
        // the one slot.
        Assert.True(sender.TrySendEvent(new Event { Text = "taken" }));
        Assert.Equal("taken", await stuck.NextAsync());
        Assert.True(sender.TrySendEvent(new Event { Text = "queued" }));

        // With the slot full, the send is refused, the held call fails with ResourceExhausted, and
        // the sender refuses every event after that.
        Assert.False(sender.TrySendEvent(new Event { Text = "over" }));
        var failed = await Assert.ThrowsAsync<RpcException>(() => held.WaitAsync(Timeout));
        Assert.Equal(StatusCode.ResourceExhausted, failed.StatusCode);
        Assert.False(sender.TrySendEvent(new Event { Text = "after" }));

        var dropping = new GrpcSendStream<Event>(channelMessageCapacity: 1, disconnectWhenMessageDropped: false);
        // In dropping mode with capacity 1, "newest" pushes "oldest" out of the queue while no
        // subscriber is held, so a late subscriber reads only "newest".
        Assert.True(dropping.TrySendEvent(new Event { Text = "oldest" }));
        Assert.True(dropping.TrySendEvent(new Event { Text = "newest" }));
        var late = new Subscriber();
        var lateCall = dropping.HandleClientEventStreamRequestAsync(late, late.Context);
        Assert.Equal("newest", await late.NextAsync());
        dropping.Stop();
        await lateCall.WaitAsync(Timeout);
    }

    [Fact]
    public void StopsAfterAWriterThatIsNotAResponseStreamWasGiven()
    {
        var sender = new GrpcSendStream<Event>();
        // RequestStream is an IAsyncStreamWriter but not an IServerStreamWriter; Stop must still
        // shut the sender after it was given one.
        sender.StartStreamWriter(new RequestStream(), new Subscriber().Context);

        sender.Stop();
        Assert.False(sender.TrySendEvent(new Event { Text = "after" }));
    }

    [Fact]
    public void TheServerStreamWriterCompositeTakesANewSubscriberAfterItWasCleared()
    {
        var composite = new ServerStreamWriterComposite<Event>();
        var first = new Subscriber();
        composite.SetStreamWriter(first, first.Context);
        composite.ClearStreamWriter();

        var second = new Subscriber();
        composite.SetStreamWriter(second, second.Context);
        Assert.True(composite.IsAvailable);
        // Clearing the first writer must not leave the composite unavailable or its token
        // cancelled for the next subscriber.
        Assert.False(composite.CancellationToken.IsCancellationRequested);
    }

    /// <summary>
    /// A response stream that records what is written to it, and optionally never completes a write.
    /// </summary>
    private sealed class Subscriber(bool blocksWrites = false) : IServerStreamWriter<Event>
    {
        private readonly Channel<string> _written = Channel.CreateUnbounded<string>();

        public CancellationTokenSource Call { get; } = new();
        /// <summary>
        /// A new context is made on each read, but every one shares the Call source's token.
        /// </summary>
        public ServerCallContext Context => new CallContext(Call.Token);
        public WriteOptions? WriteOptions { get; set; }

        public Task WriteAsync(Event message) => WriteAsync(message, CancellationToken.None);

        public Task WriteAsync(Event message, CancellationToken cancellationToken)
        {
            _written.Writer.TryWrite(message.Text);
            // The text is recorded before the write, so NextAsync sees it even when the write
            // never completes; a blocking write ends only when its token is cancelled.
            return blocksWrites ? Task.Delay(System.Threading.Timeout.Infinite, cancellationToken) : Task.CompletedTask;
        }

        public async Task<string> NextAsync() => await _written.Reader.ReadAsync().AsTask().WaitAsync(Timeout);
    }

    private sealed class RequestStream : IAsyncStreamWriter<Event>
    {
        public WriteOptions? WriteOptions { get; set; }

        public Task WriteAsync(Event message) => Task.CompletedTask;
    }

    private sealed class CallContext(CancellationToken cancellationToken) : ServerCallContext
    {
        protected override string MethodCore => "/example.Events/Subscribe";
        protected override string HostCore => "127.0.0.1";
        protected override string PeerCore => "ipv4:127.0.0.1";
        protected override DateTime DeadlineCore => DateTime.MaxValue;
        protected override Metadata RequestHeadersCore { get; } = [];
        protected override CancellationToken CancellationTokenCore => cancellationToken;
        protected override Metadata ResponseTrailersCore { get; } = [];
        protected override Status StatusCore { get; set; }
        protected override WriteOptions? WriteOptionsCore { get; set; }
        protected override AuthContext AuthContextCore => new(null, []);
        protected override ContextPropagationToken CreatePropagationTokenCore(ContextPropagationOptions? options) => throw new NotSupportedException();
        protected override Task WriteResponseHeadersAsyncCore(Metadata responseHeaders) => Task.CompletedTask;
    }
}
