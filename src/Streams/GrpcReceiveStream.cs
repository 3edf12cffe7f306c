using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.Extensions.Logging;

namespace Fentania.Common.Connections.Streams {
    /// <summary>
    /// Reads a server stream of events and hands each one to EventReceived until stopped; the end
    /// of the stream or a connection error raises ConnectionLost, and the next Start reads anew.
    /// </summary>
    public class GrpcReceiveStream<TEventMessage> : GrpcStreamBase
        where TEventMessage : IBufferMessage {
        private readonly ILogger? _log;
        private readonly GrpcEventStreamRequestAsync<TEventMessage> _grpcStreamRequest;
        private AsyncServerStreamingCall<TEventMessage>? _asyncServerStreamingCall;
        private CancellationTokenSource? _readingStreamStoppingTokenSource;

        public event Func<object, TEventMessage, Task>? EventReceived;

        public GrpcReceiveStream(Func<Empty, Metadata, DateTime?, CancellationToken, AsyncServerStreamingCall<TEventMessage>>
            grpcStreamRequest, ILogger? logger = null) {
            _log                = logger;
            _grpcStreamRequest = grpcStreamRequest.Invoke;
        }

        public override void Start(CancellationToken token = default) {
            token.ThrowIfCancellationRequested();

            // A second Start while a live token source exists is ignored, so only one reader loop
            // runs at a time.
            if (_readingStreamStoppingTokenSource is { IsCancellationRequested: false }) {
                return;
            }
            _readingStreamStoppingTokenSource = new CancellationTokenSource();

            // The call is tied to the stopping token, so Stop cancels both the pending MoveNext
            // and the call itself.
            _asyncServerStreamingCall = _grpcStreamRequest.Invoke(new Empty(), default, DateTime.MaxValue, _readingStreamStoppingTokenSource.Token);
            Task.Factory
                .StartNew(StartStreamReadingAsync, token, TaskCreationOptions.LongRunning, TaskScheduler.Default)
                .ContinueWith(HandleStreamReadingException, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        }

        private async Task StartStreamReadingAsync() {
            _log?.LogInformation("Starting gRPC receiving stream for '{TEventMessage}'.", typeof(TEventMessage));

            var readingStreamStoppingTokenSource = _readingStreamStoppingTokenSource;
            try {
                await StreamReadingLoopAsync().ConfigureAwait(false);
            }
            catch (RpcException ex) {
                _log?.LogError(ex, "Reading the receive stream for event '{TEventMessage}' was not possible because of a connection issue.", typeof(TEventMessage));
            }

            // The server ended the stream or the call failed: reading stops until a new Start opens
            // a new call. After Stop nothing is raised.
            if (readingStreamStoppingTokenSource is { IsCancellationRequested: false }) {
                StopReceivingMessages();
                ConnectionLost?.Invoke(this);
            }
        }

        private async Task StreamReadingLoopAsync() {
            // MoveNext returns false when the server ends the stream, which ends this loop.
            while (await _asyncServerStreamingCall!.ResponseStream.MoveNext(_readingStreamStoppingTokenSource!.Token).ConfigureAwait(false)) {
                var @event = _asyncServerStreamingCall.ResponseStream.Current;
                // Null events and events that arrive with no subscriber are skipped, not buffered.
                if (EventReceived == null || @event == null) {
                    continue;
                }
                // A callback that throws must not end reading, so its exception is swallowed and
                // the next event is read.
                try {
                    await EventReceived.Invoke(this, @event).ConfigureAwait(false);
                }
                catch (Exception) {} // user callback has blown up
            }
        }

        /// <summary>
        /// Runs only on a fault other than RpcException, for example a callback firing after Stop
        /// disposed the call.
        /// </summary>
        private void HandleStreamReadingException(Task task) {
            _log?.LogError(task.Exception, "There was an exception while reading a gRPC stream for event '{TEventMessage}'", typeof(TEventMessage));
            ConnectionLost?.Invoke(this);
        }

        public override void Stop() => StopReceivingMessages();

        private void StopReceivingMessages() {
            _log?.LogInformation("Stopping gRPC receiving stream for '{TEventMessage}'.", typeof(TEventMessage));
            // Taken in one step, so the loop's own Stop and the connection's at once do not both
            // cancel it. Cancel comes before Dispose so that a pending MoveNext sees the cancellation.
            var readingStreamStoppingTokenSource = Interlocked.Exchange(ref _readingStreamStoppingTokenSource, null);
            readingStreamStoppingTokenSource?.Cancel();
            readingStreamStoppingTokenSource?.Dispose();

            _asyncServerStreamingCall?.Dispose();
            _asyncServerStreamingCall = null;
        }
    }
}
