/*
 * Reports export progress from a polling loop. It reads the status container, formats the first
 * phase as changeset name plus current/total, and passes the text to the progress callback every
 * half second until Finish is called. Any exception ends the loop and is logged as a warning
 * instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.Foreign;
using Codice.LogWrapper;

using LibGit2Sharp;

namespace Codice.GitRepo
{
    internal class ExportProgressUpdater
    {
        internal ExportProgressUpdater(
            StatusContainer status,
            PackBuilderProgress progress)
        {
            mStatus = status;
            mProgress = progress;
        }

        /// <summary>
        /// The unused state argument matches the WaitCallback signature.
        /// </summary>
        internal void UpdateProgress(object state)
        {
            try
            {
                while (!mFinished)
                {
                    List<SyncPhase> phases = mStatus.GetUpdates();

                    if (phases == null || phases.Count == 0)
                        continue;

                    // Only the first phase is reported; any other phases in the same update are
                    // dropped.
                    SyncPhase phase = phases[0];

                    // The leading carriage return moves the cursor to the start of the line, so on
                    // a console each message overwrites the previous one.
                    mProgress(string.Format(
                        "\rExporting changeset cs:{0} ... ({1}/{2})",
                        phase.CurrentItemName, phase.Current, phase.Total));

                    Thread.Sleep(MILLISECONDS_TO_UPDATE_PROGRESS);
                }
            }
            catch (Exception ex)
            {
                mLog.WarnFormat(
                    "The export progress failed due to an unexpected exception. Error: {0}",
                    ex.Message);
                mLog.DebugFormat(
                    "StackTrace: {0}",
                    ex.StackTrace);
            }
        }

        internal void Finish()
        {
            mFinished = true;
        }

        StatusContainer mStatus;
        PackBuilderProgress mProgress;
        /// <summary>
        /// Volatile, so the loop sees the write made by Finish from another thread and stops at its
        /// next check.
        /// </summary>
        volatile bool mFinished;

        const int MILLISECONDS_TO_UPDATE_PROGRESS = 500;

        static ILog mLog = LogManager.GetLogger("Git");
    }
}
