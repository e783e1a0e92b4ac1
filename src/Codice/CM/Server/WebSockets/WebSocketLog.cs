/*
 * Adapter for WebSocketSharp log output that writes every message at debug level, ignoring the
 * level and file arguments.
 */
using Codice.LogWrapper;
using WebSocketSharp;

namespace Codice.CM.Server.WebSockets
{
    internal static class WebSocketLog
    {
        internal static void Log(LogData logData, string file)
        {
            mLog.Debug(logData.Message);
        }

        static readonly ILog mLog = LogManager.GetLogger("websocket");
    }
}
