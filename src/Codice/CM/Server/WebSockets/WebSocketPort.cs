/*
 * Holds the default WebSocket port number as a constant.
 */
namespace Codice.CM.Server.WebSockets
{
    internal class WebSocketPort
    {
        internal const int DefaultPort = 7111;
    }
}
