/*
 * Declares a callback, taking a sender object, for signalling a lost stream connection.
 */
namespace Fentania.Common.Connections.Streams
{
    public delegate void StreamConnectionLostCallback(object sender);
}
