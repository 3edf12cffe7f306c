/*
 * Describes a method that opens a gRPC client-streaming call, which sends event messages and gets
 * one Empty reply.
 */
using System;
using System.Threading;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace Fentania.Common.Connections.Streams
{
    /// <summary>
    /// Every parameter is optional, so it can be called with no arguments.
    /// </summary>
    public delegate AsyncClientStreamingCall<TEventMessage, Empty>
    GrpcEventClientStreamRequestAsync<TEventMessage>
    (
        Metadata? headers = null,
        DateTime? deadline = null,
        CancellationToken cancellationToken = default(CancellationToken)
    )
    where TEventMessage : IBufferMessage;
}
