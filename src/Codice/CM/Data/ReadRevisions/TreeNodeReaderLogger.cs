/*
 * Writes one debug line per revision read, with the strategy label, the item count and the
 * milliseconds elapsed since the given TickCount start.
 */
using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.Data.ReadRevisions
{
    internal static class TreeNodeReaderLogger
    {
        internal static void LogMessage(
            string msg, int items, long ini, RepId repId)
        {
            mLogTreeNodeReader.DebugFormat(LOG_EXECUTION_TIME,
                msg, items, System.Environment.TickCount-ini, repId);
        }

        /// <summary>
        /// Example: "ReadPendingRevisions-In" with 42 items and 17 ms gives the label padded to 30
        /// characters, then "   42 objects" and "   17 ms".
        /// </summary>
        const string LOG_EXECUTION_TIME = "{0,-30}:\t{1,5} objects\t{2,5} ms\t(repId:{3})";

        private static readonly ILog mLogTreeNodeReader = LogManager.GetLogger("TreeNodeReader");
    }
}
