/*
 * Holds the one stream writer a sender currently writes to, with its optional call context, and
 * lets the writer loop wait for one. SetStreamWriter stores a writer, gives it a token linked to
 * the stopping source and the call's cancellation, and signals waiters; ClearStreamWriter undoes
 * all three. The token belongs to a single writer and ends when that writer is cleared or its call
 * is cancelled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Microsoft.VisualStudio.Threading;

namespace Fentania.Common.Connections.Streams {
    internal sealed class StreamWriterComposite<TEventMessage> {
        private readonly AsyncManualResetEvent _streamWriterAvailableResetEvent = new();
        private CancellationTokenSource _streamStoppingCancellationTokenSource = new CancellationTokenSource();
        private CancellationTokenSource? _tokenSource;

        public IAsyncStreamWriter<TEventMessage>? StreamWriter { get; private set; }
        public ServerCallContext? CallContext { get; private set; }
        public CancellationToken CancellationToken => _tokenSource?.Token ?? CancellationToken.None;
        /// <summary>
        /// A writer set without a call context, as on a client call, does not count as available.
        /// </summary>
        public bool IsAvailable => StreamWriter != null && CallContext != null;

        public void SetStreamWriter(IAsyncStreamWriter<TEventMessage> streamWriter, ServerCallContext? callContext = null) {
            StreamWriter = streamWriter ?? throw new ArgumentNullException(nameof(streamWriter), "The stream writer cannot be null.");
            CallContext  = callContext;
            _tokenSource?.Dispose();
            // Cancelled by ClearStreamWriter through the stopping source, or when the server call
            // is cancelled.
            _tokenSource = CancellationTokenSource.CreateLinkedTokenSource(_streamStoppingCancellationTokenSource.Token, CallContext?.CancellationToken ?? CancellationToken.None);
            _streamWriterAvailableResetEvent.Set();
        }

        public void ClearStreamWriter() {
            // Reset before the writer goes null, so a wait started now blocks until the next
            // SetStreamWriter.
            _streamWriterAvailableResetEvent.Reset();
            _streamStoppingCancellationTokenSource.Cancel();
            _streamStoppingCancellationTokenSource.Dispose();
            // A fresh source keeps the next writer's linked token from starting out cancelled.
            _streamStoppingCancellationTokenSource = new CancellationTokenSource();
            StreamWriter = null;
            CallContext  = null;
            _tokenSource?.Dispose();
            _tokenSource = null;
        }

        public async Task<bool> WaitForStreamWriterAsync(CancellationToken token) {
            try {
                using CancellationTokenSource linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token, CancellationToken);
                // Returns at once while a writer is set; cancellation of either token yields false
                // instead of an exception.
                await _streamWriterAvailableResetEvent.WaitAsync(linkedTokenSource.Token).ConfigureAwait(false);
                return true;
            }
            catch (OperationCanceledException) {
                return false;
            }
        }
    }
}
