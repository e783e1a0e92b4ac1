/*
 * Thin wrappers that pass composite-format messages at error, warning or debug level to the shared
 * log named 'ProcessChannel'.
 */
using Codice.LogWrapper;

namespace Codice.CM.Server.WatchDog
{
    static class Logger
    {
        internal static void Error(string format, params object[] args)
        {
            mLog.ErrorFormat(format, args);
        }

        internal static void Warn(string format, params object[] args)
        {
            mLog.WarnFormat(format, args);
        }

        internal static void Debug(string format, params object[] args)
        {
            mLog.DebugFormat(format, args);
        }

        static readonly ILog mLog = LogManager.GetLogger("ProcessChannel");
    }
}
