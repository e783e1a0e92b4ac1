/*
 * Run packs the callback and its state into a WorkItem, since QueueUserWorkItem hands the work a
 * single object. RunLogged unpacks that object and invokes the callback inside a catch-all.
 */
using System;
using System.Threading;

using Codice.LogWrapper;

namespace Codice.Client.Common.Threading
{
    /// <summary>
    /// Runs work on the .NET thread pool. An exception of the work is logged, so it never ends
    /// the process.
    /// </summary>
    public static class PlasticThreadPool
    {
        public static void Run(WaitCallback callback, object state)
        {
            ThreadPool.QueueUserWorkItem(RunLogged, new WorkItem(callback, state));
        }

        static void RunLogged(object workItem)
        {
            WorkItem item = (WorkItem)workItem;
            try
            {
                item.Callback(item.State);
            }
            catch (Exception ex)
            {
                // Only the message goes to the error level; the stack trace is written at debug
                // level.
                mLog.ErrorFormat("Error running a pool thread operation: {0}", ex.Message);
                mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);
            }
        }

        /// <summary>
        /// Immutable pair of callback and state carried to RunLogged.
        /// </summary>
        class WorkItem
        {
            internal WorkItem(WaitCallback callback, object state)
            {
                Callback = callback;
                State = state;
            }

            internal readonly WaitCallback Callback;
            internal readonly object State;
        }

        static readonly ILog mLog = LogManager.GetLogger("PlasticThreadPool");
    }
}
