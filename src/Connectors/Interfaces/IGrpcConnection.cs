/*
 * A connection that is opened with options, closed asynchronously and disposed, and that raises
 * events when it gains or loses connectivity.
 */
namespace Fentania.Common.Connections.Connectors.Interfaces;

public interface IGrpcConnection : IDisposable, IAsyncDisposable
{
    void Connect(GrpcConnectionOptions grpcConnectionOptions, CancellationToken token = default);
    Task DisconnectAsync();
    EventHandler? OnConnectionLost { get; set; }
    EventHandler? OnConnected { get; set; }
}
