/*
 * The two states the watcher switches between; values start at 1, so 0 is neither.
 */
namespace Fentania.Common.Connections.Connectors;

public enum ConnectorConnectionState
{
    Disconnected = 1,
    Connected = 2
}
