using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Microsoft.VisualStudio.Threading;

namespace Fentania.Common.Connections.Streams;

/// <summary>
/// A composite class for managing a server-to-client stream with a specified event message type.
/// </summary>
internal sealed class ServerStreamWriterComposite<TEventMessage>
{
    /// <summary>
    /// Resets the ResetEvent when the stream became freed.
    /// </summary>
    private readonly AsyncManualResetEvent _streamWriterAvailableResetEvent = new(false);

    /// <summary>
    /// Cancels the Stream when the GRPC host shuts down.
    /// </summary>
    private CancellationTokenSource _streamStoppingCancellationTokenSource = new();

    /// <summary>
    /// Composites the <see cref="_streamStoppingCancellationTokenSource"/> and the cancellation of the <see cref="ServerCallContext"/> into one <see cref="CancellationTokenSource"/>.
    /// </summary>
    private CancellationTokenSource? _tokenSource;

    /// <summary>
    /// Gets the writer to send the response down to the stream client.
    /// </summary>
    public IServerStreamWriter<TEventMessage>? StreamWriter { get; private set; }

    /// <summary>
    /// Gets the context for the current RPC call.
    /// </summary>
    public ServerCallContext? CallContext { get; private set; }

    /// <summary>
    /// Gets a cancellation token that represent the state of both the gRPC and gRPC host lifetime.
    /// </summary>
    public CancellationToken CancellationToken => _tokenSource?.Token ?? CancellationToken.None;

    /// <summary>
    /// Gets a value indicating whether the stream is available.
    /// </summary>
    public bool IsAvailable => StreamWriter is not null && CallContext is not null;

    /// <summary>
    /// Sets the server stream.
    /// </summary>
    /// <param name="streamWriter">The server-to-client stream.</param>
    /// <param name="callContext">The client call context.</param>
    /// <exception cref="ArgumentNullException">When <paramref name="streamWriter"/> or <paramref name="callContext"/> is <see langword="null"/>.</exception>
    [MemberNotNull(nameof(StreamWriter), nameof(CallContext))]
    public void SetStreamWriter(IServerStreamWriter<TEventMessage> streamWriter, ServerCallContext callContext)
    {
        StreamWriter = streamWriter ?? throw new ArgumentNullException(nameof(streamWriter), "The stream writer cannot be null.");
        CallContext = callContext ?? throw new ArgumentNullException(nameof(callContext), "The call context cannot be null when initializing an stream.");
        _tokenSource?.Dispose();
        _tokenSource = CancellationTokenSource.CreateLinkedTokenSource(_streamStoppingCancellationTokenSource.Token, CallContext.CancellationToken);
        // Signal only after the writer, context and linked token are assigned, so a waiter that
        // resumes already sees a usable stream and its cancellation token.
        _streamWriterAvailableResetEvent.Set();
    }

    /// <summary>
    /// Clears the current server stream.
    /// </summary>
    public void ClearStreamWriter()
    {
        // Reset comes first so that new waiters block instead of passing through while the writer
        // is being cleared.
        _streamWriterAvailableResetEvent.Reset();
        // Cancelling here also cancels the linked token handed out by CancellationToken, which
        // tells anyone still writing to stop.
        _streamStoppingCancellationTokenSource.Cancel();
        _streamStoppingCancellationTokenSource.Dispose();
        // A cancelled source cannot be reused, so the next stream gets a fresh one.
        _streamStoppingCancellationTokenSource = new();
        StreamWriter = null;
        CallContext = null;
        // Once this is null, CancellationToken returns CancellationToken.None rather than a token
        // from a disposed source.
        _tokenSource?.Dispose();
        _tokenSource = null;
    }

    /// <summary>
    /// Awaits the remote client to initialize the stream.
    /// </summary>
    /// <param name="token">The cancellation for terminating the awaiting.</param>
    /// <returns><see langword="true"/> if the remote client is initialized the stream; otherwise, <see langword="false"/>.</returns>
    public async Task<bool> WaitForStreamWriterAsync(CancellationToken token)
    {
        try
        {
            // While no stream is set, CancellationToken is None, so only the caller's token can
            // end the wait. If the event is already set, the wait completes at once.
            using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token, CancellationToken);
            await _streamWriterAvailableResetEvent.WaitAsync(linkedTokenSource.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation from either the caller or the stream is reported as false instead of
            // being thrown.
            return false;
        }
    }
}
