/*
 * Queues audit messages from any thread and writes them from one background thread as a hash
 * chain. Initialize opens the file, takes the last stored hash and starts the worker. Write
 * filters by the configured level, builds a LogEntry and wakes the worker through a
 * ManualResetEvent. The worker signs each entry with the previous hash, writes it, and closes the
 * file whenever the queue drains. ValidateLogFile walks a file and recomputes each link of the
 * chain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace Codice.Audit
{
    public class Log
    {
        public static void Initialize()
        {
            // A non-null queue marks an earlier successful setup. If OpenLog throws, the queue is
            // never created and Write keeps returning early.
            if (mLogEntries != null)
                return;

            try
            {
                mLogBackend = new FileLoggerBackend();

                // The tail hash seeds the chain, so the first entry of this run links to the last
                // line already in the file.
                mLastHash = mLogBackend.OpenLog(
                    ServerConf.Get().GetAuditLogFile());

                mLogEntries = new Queue<LogEntry>();

                mSignal = new ManualResetEvent(false);

                mWorkerThread = new Thread(new ThreadStart(ProcessQueueWorker));
                mWorkerThread.Name = "Audit logger";
                mWorkerThread.IsBackground = true;
                mWorkerThread.Start();
            }
            catch (Exception e)
            {
                mLog.Error("Failed to initialize audit log: " + e.Message);
            }
        }

        public static void Stop()
        {
            // Setting the event after the flag is raised wakes a worker blocked in WaitOne, so it
            // can see the flag and leave its loop.
            mFinished = true;

            if (mSignal != null)
            {
                mSignal.Set();
                mSignal.Close();
                mSignal = null;
            }
        }

        public static void Write(
            int level,
            RepId repId,
            string msg,
            params object[] args)
        {
            if (mLogEntries == null)
                return;

            int iConfLevel = ServerConf.Get().GetAuditLogLevel();
            // An entry is kept only when its level is at or below the configured one: with 2
            // configured, levels 0 to 2 are logged and level 3 is dropped.
            if (level > iConfLevel)
                return;

            // User and machine are read here, on the calling thread, before the entry is handed to
            // the worker.
            LogEntry entry = new LogEntry(
                    level,
                    GetRepositoryName(repId),
                    string.Format(msg, args),
                    CmCallContext.Current.GetUser(),
                    CmCallContext.Current.GetMachineName());

            lock (mLogEntries)
            {
                mLogEntries.Enqueue(entry);
            }

            // Set after the enqueue so that the worker, once woken, finds the entry.
            mSignal.Set();
        }

        public static void ValidateLogFile(string logFile)
        {
            string sFileName = logFile;

            // Lines are counted from 1. The first line is checked against an empty previous hash,
            // which matches the empty hash OpenLog returns for a new file.
            int iLine = 1;
            string sPreviousHash = string.Empty;
            using (StreamReader reader = new StreamReader(new FileStream(
                sFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite),
                Encoding.UTF8))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (!SimpleLogEntry.IsValid(ref sPreviousHash, line))
                    {
                        throw new Exception(
                            string.Format(
                                "Logfile '{0}' fails tamper check on line {1}",
                                sFileName, iLine));
                    }

                    iLine++;
                }
            }
        }

        public static string GetLastLine()
        {
            return FileLoggerBackend.GetLastEntry(ServerConf.Get().GetAuditLogFile());
        }

        static string GetRepositoryName(RepId repId)
        {
            try
            {
                RepositoryInfo repoInfo =
                    RepositoryQueryFactory.Get().GetRepositoryInfo(repId);

                // A missing repository gives null and a failed lookup gives empty; both print as
                // empty brackets in the entry.
                if (repoInfo == null)
                {
                    mLog.WarnFormat(
                        "Problem found retrieving repo {0}. Not found!",
                        repId);
                    return null;
                }

                return repoInfo.Name;
            }
            catch (Exception e)
            {
                mLog.WarnFormat("Problem found while retrieving the " +
                    "repository name for {0}: {1}",
                    repId, e.Message);
                mLog.DebugFormat("Stack trace:{0}{1}",
                    Environment.NewLine, e.StackTrace);
                return string.Empty;
            }
        }

        static void ProcessQueueWorker()
        {
            LoggerSetup.InitLogForAuditThread();

            LogEntry logEntry = null;

            while (!mFinished)
            {
                try
                {
                    lock (mLogEntries)
                    {
                        if (mLogEntries.Count == 0)
                        {
                            logEntry = null;
                            mSignal.Reset();
                        }
                        else
                            logEntry = mLogEntries.Dequeue();
                    }

                    if (logEntry == null)
                    {
                        // The file is closed whenever the queue drains, so it is not held while
                        // idle; WriteEntry reopens it for the next entry.
                        mLogBackend.CloseLog();

                        // Reset happened with the empty check under the lock, so a Set from Write
                        // after the check is kept.
                        mSignal.WaitOne();
                    }
                    else
                        ProcessEntry(logEntry);
                }
                catch (ThreadAbortException)
                {
                    return;
                }
                catch (Exception e)
                {
                    // Any other failure is logged and the loop moves on. The dequeued entry is not
                    // put back.
                    mLog.Debug(e.Message);
                }
            }

            mLog.Info("AuditLogger finished");
        }

        static void ProcessEntry(
            LogEntry entry)
        {
            // The entry is signed with the hash held in memory, before WriteEntry reopens the
            // file.
            entry.Sign(mLastHash);
            WriteEntry(entry);

            // This replaces whatever WriteEntry stored, so the next entry chains to the one just
            // written.
            mLastHash = entry.Hash;
        }

        static void WriteEntry(
            LogEntry entry)
        {
            // OpenLog returns null when the file is still open, and the tail hash when it had been
            // closed. In both cases ProcessEntry overwrites the value after the write.
            mLastHash = mLogBackend.OpenLog(
                ServerConf.Get().GetAuditLogFile());

            mLogBackend.SaveEntry(entry);
        }

        static Queue<LogEntry> mLogEntries = null;

        static Thread mWorkerThread = null;
        static ManualResetEvent mSignal = null;

        static string mLastHash = string.Empty;

        static FileLoggerBackend mLogBackend = null;

        static ILog mLog = LogManager.GetLogger("Audit");

        static volatile bool mFinished = false;
    }
}
