/*
 * Tags the calling thread's log context for a given thread role. Each public method passes a role
 * prefix to one shared helper. The helper builds ThreadId from the prefix plus the managed thread
 * id, so worker thread 12 logs as "W-12", and blanks the request, user, client machine and
 * transaction properties.
 */
using System.Threading;

using Codice.LogWrapper;

namespace PlasticPipe
{
    internal static class LogInit
    {
        internal static void InitLogForWorkerThread()
        {
            InitLogJustWithThId("W-");
        }

        internal static void InitLogForConnectionCollectorThread()
        {
            InitLogJustWithThId("ConnCollector-");
        }

        internal static void InitLogForNetworkThread()
        {
            InitLogJustWithThId("NetworkThread-");
        }

        internal static void InitLogForReceiveAsyncThread()
        {
            InitLogJustWithThId("A-");
        }

        internal static void InitLogForSocketAcceptThread()
        {
            InitLogJustWithThId("S-");
        }

        internal static void InitLogForTubeServerThread()
        {
            InitLogJustWithThId("Tube-");
        }

        internal static void InitLogForUdtServerThread()
        {
            InitLogJustWithThId("Udt-");
        }

        /// <summary>
        /// Must run on the thread being tagged, because it reads Thread.CurrentThread and sets
        /// thread-context properties.
        /// </summary>
        static void InitLogJustWithThId(string thIdPrefix)
        {
            LogManager.SetThreadContextProperty("ThreadId",
                thIdPrefix + Thread.CurrentThread.ManagedThreadId.ToString());
            // Setting empty strings rather than leaving the properties alone overwrites any value
            // left on this thread by earlier work.
            LogManager.SetThreadContextProperty("RequestId", string.Empty);
            LogManager.SetThreadContextProperty("UserId", string.Empty);
            LogManager.SetThreadContextProperty("ClientMachine", string.Empty);
            LogManager.SetThreadContextProperty("TransactionID", string.Empty);
        }
    }
}
