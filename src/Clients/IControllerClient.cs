/*
 * A client whose event streams the connection starts and stops as connectivity changes.
 */
using System.Collections.Immutable;
using Fentania.Common.Connections.Streams;

namespace Fentania.Common.Connections.Clients;

public interface IControllerClient
{
    ImmutableArray<GrpcStreamBase> EventStreams { get; }
}
