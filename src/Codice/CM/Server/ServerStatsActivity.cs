/*
 * Writes a snapshot of server statistics to the "ServerStats" log each time the scheduler runs
 * this activity. Execute calls the printer's sections in a fixed order, and the nested Printer
 * sends every formatted line to that logger at info level.
 */
using System.Net.Sockets;

using Codice.Client.BaseCommands;
using Codice.CM.Common;
using Codice.CM.ConfigureHelper;
using Codice.LogWrapper;

using Codice.Utils;

namespace Codice.CM.Server
{
    public class ServerStatsActivity : IScheduledActivity
    {
        ServerStatsPrinter mPrinter = new ServerStatsPrinter(
            new Printer());

        public ServerStatsActivity()
        {
        }

        void IScheduledActivity.Execute()
        {
            mPrinter.PrintVersion();
            mPrinter.PrintProcessInfo();
            mPrinter.PrintGCUsage();
            mPrinter.PrintCounters();
            mPrinter.PrintNumClientConnections();
            mPrinter.PrintMethodCalls();
            mPrinter.PrintConnections();
            mPrinter.PrintUserStats();
            mPrinter.PrintBufferPoolStats();
            mPrinter.PrintExtendedStats();
        }

        /// <summary>
        /// Printer passes the format string and arguments unchanged to InfoFormat.
        /// </summary>
        class Printer : IPrinter
        {
            public void Print(string output, params object[] args)
            {
                statsLog.InfoFormat(output, args);
            }
        }

        /// <summary>
        /// Being static, the logger is set up before the printer field of any instance.
        /// </summary>
        static readonly ILog statsLog = LogManager.GetLogger("ServerStats");
    }

}
