/*
 * Describes a method that opens a gRPC server-streaming call: it sends one Empty request and reads
 * back a stream of event messages.
 */
using System;
using System.Threading;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace Fentania.Common.Connections.Streams
{
    /// <summary>
    /// Only the Empty request must be passed.
    /// </summary>
    public delegate AsyncServerStreamingCall<TEventMessage>
    GrpcEventStreamRequestAsync<TEventMessage>
    (
        Empty empty,
        Metadata? headers = null,
        DateTime? deadline = null,
        CancellationToken cancellationToken = default(CancellationToken)
    )
    where TEventMessage : IBufferMessage;
}
