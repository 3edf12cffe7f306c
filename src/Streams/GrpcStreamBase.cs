/*
 * Base for the gRPC send and receive streams: Start and Stop drive them, and ConnectionLost holds
 * one callback that cannot be set to null but reads as null until first set.
 */
using System;
using System.Threading;

namespace Fentania.Common.Connections.Streams {
    public abstract class GrpcStreamBase {
        private StreamConnectionLostCallback? _streamConnectionLostCallback;
        
        public abstract void Start(CancellationToken token = default);
        public abstract void Stop();

        internal StreamConnectionLostCallback ConnectionLost {
            get => _streamConnectionLostCallback!;
            set => _streamConnectionLostCallback = value ?? throw new ArgumentNullException(nameof(ConnectionLost), "The connection lost event cannot be made null.");
        }
    }
}
