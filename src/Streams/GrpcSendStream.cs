/*
 * Queues outgoing event messages in a bounded channel and lets one long-running loop write them to
 * whichever gRPC stream writer is current. With a request delegate it acts as a client: Start
 * opens a client-streaming call and writes into its request stream. Without one it acts as a
 * server: the constructor starts it, and each subscriber's service handler passes its response
 * stream to HandleClientEventStreamRequestAsync, which waits until that writer is cleared. Stop, a
 * full queue or a loop exit ends sending and raises ConnectionLost; a later Start, including the
 * one in the handler, begins again.
 */
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Microsoft.VisualStudio.Threading;

namespace Fentania.Common.Connections.Streams {
    public sealed class GrpcSendStream<TEventMessage> : GrpcStreamBase where TEventMessage : class, IBufferMessage {
        /// <summary>
        /// Default number of messages the channel holds before it counts as full.
        /// </summary>
        private const int DefaultChannelMessageCapacity = 4096;

        /// <summary>
        /// True puts the channel in Wait mode so a full queue makes TrySendEvent fail and stop the
        /// sender; false drops the oldest message instead.
        /// </summary>
        private readonly bool                                                    _disconnectWhenMessageDropped;
        private readonly ILogger?                                                _log;
        /// <summary>
        /// Null marks a server-side sender; otherwise Start uses it to open the client-streaming
        /// call.
        /// </summary>
        private readonly GrpcEventClientStreamRequestAsync<TEventMessage>?       _grpcStreamRequest;
        private readonly Channel<TEventMessage>                                  _messageChannel;
        private readonly StreamWriterComposite<TEventMessage>                    _streamWriterComposite;
        /// <summary>
        /// Set by Start and swapped to null by Stop; Start returns early while it is set, and
        /// TrySendEvent refuses messages while it is null or cancelled.
        /// </summary>
        private          CancellationTokenSource?                                _streamWritingCancellationTokenSource;
        /// <summary>
        /// Task a server handler awaits; StopStreamsWriters completes it or, given a status, fails
        /// it.
        /// </summary>
        private          TaskCompletionSource?                                   _writerTaskCompletionSource;
        private          AsyncClientStreamingCall<TEventMessage, Empty>?         _asyncClientStreamingCall;

        public GrpcSendStream(ILogger? logger = null, int channelMessageCapacity = DefaultChannelMessageCapacity, bool disconnectWhenMessageDropped = true) :
            this(default(GrpcEventClientStreamRequestAsync<TEventMessage>), logger, channelMessageCapacity, disconnectWhenMessageDropped) {
        }

        private GrpcSendStream(GrpcEventClientStreamRequestAsync<TEventMessage>? grpcStreamRequest, ILogger? logger, int channelMessageCapacity, bool disconnectWhenMessageDropped) {
            _grpcStreamRequest            = grpcStreamRequest;
            _log                          = logger;
            // Many callers may enqueue and only the writer loop reads. In Wait mode TryWrite
            // returns false on a full channel; in DropOldest mode it evicts the oldest message and
            // succeeds.
            _messageChannel               = Channel.CreateBounded<TEventMessage>(new BoundedChannelOptions(channelMessageCapacity) {
                SingleWriter               = false,
                SingleReader               = true,
                AllowSynchronousContinuations = false,
                FullMode                      = disconnectWhenMessageDropped ? BoundedChannelFullMode.Wait : BoundedChannelFullMode.DropOldest
            });
            _streamWriterComposite        = new StreamWriterComposite<TEventMessage>();
            _disconnectWhenMessageDropped = disconnectWhenMessageDropped;

            // Without a request delegate this is a server-side sender: it starts now and waits for
            // a server stream writer. With one, the connection starts it once connected.
            if (_grpcStreamRequest == null) {
                Start();
            }
        }

        /// <summary>
        /// The passed call factory becomes the request delegate, so Start opens the
        /// client-streaming call.
        /// </summary>
        public GrpcSendStream(Func<Metadata, DateTime?, CancellationToken, AsyncClientStreamingCall<TEventMessage, Empty>> grpcStreamRequest,
            ILogger? logger = null, int channelMessageCapacity = DefaultChannelMessageCapacity, bool disconnectWhenMessageDropped = true) :
            this((GrpcEventClientStreamRequestAsync<TEventMessage>)grpcStreamRequest.Invoke, logger, channelMessageCapacity, disconnectWhenMessageDropped) {
        }

        public override void Start(CancellationToken token = default) {
            token.ThrowIfCancellationRequested();
            // A second Start while running does nothing.
            if (_streamWritingCancellationTokenSource != null) {
                return;
            }
            _log?.LogInformation("Starting gRPC stream sender for {TEventMessage}.", typeof(TEventMessage));
            _streamWritingCancellationTokenSource = new CancellationTokenSource();
            var streamWritingToken = _streamWritingCancellationTokenSource.Token;

            // No metadata and no deadline; Stop cancels the call through this token.
            _asyncClientStreamingCall = _grpcStreamRequest?.Invoke(default!, DateTime.MaxValue, _streamWritingCancellationTokenSource.Token);
            if (_asyncClientStreamingCall != null) {
                // The call's request stream becomes the current writer, set without a call
                // context.
                StartStreamWriter(_asyncClientStreamingCall.RequestStream);
            }
            // The loop runs on its own long-running task; the continuation runs only if that task
            // faults.
            Task.Factory
                .StartNew(() => WriteMessagesToStreamWriterLoopAsync(streamWritingToken), token, TaskCreationOptions.LongRunning, TaskScheduler.Default)
                .ContinueWith(HandleStreamWriterLoopException, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        }

        private async Task WriteMessagesToStreamWriterLoopAsync(CancellationToken streamWritingToken) {
            try {
                _log?.LogTrace("Start sending event messages of type: {TEventMessage}.", typeof(TEventMessage));
                // A server-side sender serves one subscriber after another until it is stopped.
                bool ServesNextSubscriber() => _grpcStreamRequest == null && !streamWritingToken.IsCancellationRequested;
                do {
                    // Returns false instead of throwing when cancelled; the cancelled combined
                    // token below then skips the read loop.
                    await _streamWriterComposite.WaitForStreamWriterAsync(streamWritingToken).ConfigureAwait(false);
                    // Kept to tell later whether a new subscriber has already replaced this
                    // writer.
                    var streamWriter = _streamWriterComposite.StreamWriter;
                    // Ends when the sender stops or when this writer's own token is cancelled,
                    // that is when the writer is cleared or its call ends.
                    using var combinedCancellationToken = streamWritingToken.CombineWith(_streamWriterComposite.CancellationToken);
                    try {
                        while (!combinedCancellationToken.Token.IsCancellationRequested && await _messageChannel.Reader.WaitToReadAsync(combinedCancellationToken.Token).ConfigureAwait(false)) {
                            try {
                                // A message already read when the write fails is not put back into
                                // the channel.
                                TEventMessage message = await _messageChannel.Reader.ReadAsync(combinedCancellationToken.Token).ConfigureAwait(false);
                                await _streamWriterComposite.StreamWriter!.WriteAsync(message, combinedCancellationToken.Token).ConfigureAwait(false);
                            }
                            catch (OperationCanceledException) {
                                _log?.LogTrace("Stopped sending event messages of type: '{TEventMessage}', because the running task was cancelled.", typeof(TEventMessage));
                                // Rethrown: on a server-side sender the catch below waits for the
                                // next subscriber; otherwise the finally stops the sender.
                                throw;
                            }
                            catch (Exception ex) when (ex is RpcException or InvalidOperationException) {
                                _log?.LogError(ex, "The write operation for event '{TEventMessage}' was not possible because of a connection issue.", typeof(TEventMessage));
                                throw;
                            }
                            catch (Exception ex) {
                                _log?.LogError(ex, "Sending event '{TEventMessage}' failed, so the sender stops.", typeof(TEventMessage));
                                // Any other failure leaves the whole loop, even on a server-side
                                // sender, so the finally stops it.
                                return;
                            }
                        }
                    }
                    catch (Exception) when (ServesNextSubscriber()) {
                        // Server side, the subscriber's call ended or a new subscriber replaced it.
                    }
                    // The held call of a subscriber that is gone ends, and a server-side sender waits
                    // for the next subscriber.
                    if (ServesNextSubscriber() && _streamWriterComposite.StreamWriter == streamWriter) {
                        // Clears the ended writer and completes the task its handler awaits, which
                        // ends that subscriber's call.
                        StopStreamsWriters();
                    }
                } while (ServesNextSubscriber());
            }
            finally {
                // Every exit raises ConnectionLost. It stops the sender unless Stop already did, as
                // a new Start may have followed that Stop.
                if (!streamWritingToken.IsCancellationRequested) {
                    Stop();
                }
                ConnectionLost?.Invoke(this);
                _log?.LogTrace("The writer loop has completed, no more messages will be sent to the {SendStream}", _streamWriterComposite);
            }
        }

        /// <summary>
        /// Stopping without a status completes a waiting server handler normally.
        /// </summary>
        public override void Stop() => Stop(default(Status?));

        private void Stop(Status? status) {
            // Taken in one step, so a Stop from the ending writer loop while this one runs returns here.
            var streamWritingCancellationTokenSource = Interlocked.Exchange(ref _streamWritingCancellationTokenSource, null);
            // Already stopped: returns without touching the writer or the call.
            if (streamWritingCancellationTokenSource == null) {
                return;
            }
            _log?.LogInformation("Stopping gRPC sending stream for {TEventMessage}.", typeof(TEventMessage));
            // Cancelling wakes the writer loop, whose finally then skips its own Stop because the
            // token is cancelled.
            streamWritingCancellationTokenSource.Cancel();
            streamWritingCancellationTokenSource.Dispose();

            // Ends a client-side call; stays null on a server-side sender.
            _asyncClientStreamingCall?.Dispose();
            _asyncClientStreamingCall = null;

            StopStreamsWriters(status);
        }

        private void StopStreamsWriters(Status? status = default) {
            _log?.LogDebug("Stopping the stream and thereby ending the stream connection to the remote device.");
            // Skips when there is no writer, and for a server writer whose handler task source was
            // not created yet. Another writer is cleared even when it has no handler task.
            if (!_streamWriterComposite.IsAvailable || _streamWriterComposite.StreamWriter is IServerStreamWriter<TEventMessage> && _writerTaskCompletionSource == null) {
                return;
            }

            // Resets the writer signal and cancels the writer's token, so the loop stops writing
            // to it.
            _streamWriterComposite.ClearStreamWriter();

            // No status completes the handler's task normally; a status fails it with an
            // RpcException carrying that status, e.g. ResourceExhausted when the queue was full,
            // which gRPC reports to the subscriber as the call's status.
            if (!status.HasValue) {
                _writerTaskCompletionSource?.TrySetResult();
            }
            else {
                _writerTaskCompletionSource?.TrySetException(new RpcException(status.Value));
            }
            _log?.LogTrace("The stream has been closed.");
        }

        [Obsolete("Use TrySendEvent instead")]
        public async ValueTask SendEventAsync(TEventMessage message, CancellationToken token = default) {
            // Forwards to TrySendEvent only while running and drops its result.
            try {
                if (_streamWritingCancellationTokenSource is { IsCancellationRequested: false }) {
                    TrySendEvent(message);
                }
            }
            catch (OperationCanceledException) {} // sender has been cancelled
        }

        public bool TrySendEvent(TEventMessage message) {
            // Null when never started or already stopped, so the message is refused.
            if (_streamWritingCancellationTokenSource?.IsCancellationRequested ?? true) {
                return false;
            }

            // With capacity 4096 and 4096 messages queued, Wait mode makes this false, while
            // DropOldest evicts the oldest and returns true.
            var writeSuccessful = _messageChannel.Writer.TryWrite(message);
            // Only a failure in Wait mode goes on to stop the sender.
            if (writeSuccessful || !_disconnectWhenMessageDropped) {
                return writeSuccessful;
            }

            _log?.LogWarning("Message for '{TEventMessage}' could not be queued because channel was at capacity.", typeof(TEventMessage));
            // Fails the waiting handler with ResourceExhausted and clears the writer; the next
            // Start begins anew.
            Stop(new Status(StatusCode.ResourceExhausted, "Channel capacity reached"));
            ConnectionLost?.Invoke(this);
            return writeSuccessful;
        }

        /// <summary>
        /// Logs a fault of the loop's task, stops the sender and raises ConnectionLost.
        /// </summary>
        private void HandleStreamWriterLoopException(Task task) {
            _log?.LogError(task.Exception, "There was a problem with the writer task for '{TEventMessage}'.", typeof(TEventMessage));
            Stop();
            ConnectionLost?.Invoke(this);
        }

        [Obsolete("This method has been renamed to HandleClientEventStreamRequestAsync")]
        public async Task HandleConnectionAsync(IServerStreamWriter<TEventMessage> responseStream, ServerCallContext context) {
            await HandleClientEventStreamRequestAsync(responseStream, context);
        }

        /// <summary>
        /// A writer counted available, that is one with a call context, is ended first, which
        /// completes its handler's task.
        /// </summary>
        public void StartStreamWriter(IAsyncStreamWriter<TEventMessage> responseStream, ServerCallContext? context = null) {
            _log?.LogInformation("Incoming stream request from '{remoteEndPoint}' has requested to start listening to this {TEventMessage} stream.", context?.Host, typeof(TEventMessage));

            if (_streamWriterComposite.IsAvailable) {
                _log?.LogDebug("There was still a stream running for this remote endpoint. Shutting down the old stream before starting a new one.");
                StopStreamsWriters();
            }

            _streamWriterComposite.SetStreamWriter(responseStream, context);
            _log?.LogTrace("Message writers and context has been set. The gRPC event stream is now ready to start sending messages.");
        }

        /// <summary>
        /// Service handler entry for one subscriber: the gRPC call stays open until the returned
        /// task ends.
        /// </summary>
        public async Task HandleClientEventStreamRequestAsync(IAsyncStreamWriter<TEventMessage> responseStream, ServerCallContext? context = null) {
            // A sender that Stop or a full queue ended starts again for its next subscriber.
            Start();
            // Runs before the task source is replaced, so an earlier subscriber's task is
            // completed first.
            StartStreamWriter(responseStream, context);

            // Created after the writer is set; until then StopStreamsWriters leaves a server
            // writer in place.
            _writerTaskCompletionSource = new TaskCompletionSource();
            await _writerTaskCompletionSource.Task;
        }
    }
}
